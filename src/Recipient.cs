namespace Rendario.Mail
{
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// One recipient's mail address.
  /// </summary>
  public class Recipient
  {
    public Recipient(string address)
    {
      Address = address;
    }

    public string Address { get; private set; }

    /// <summary>
    /// Makes a recipient of each address that is not blank; a null array gives an empty list.
    /// </summary>
    public static List<Recipient> CreateList(string[] addresses)
    {
      var list = new List<Recipient>();

      if (addresses != null)
      {
        foreach (var address in addresses)
        {
          if (!String.IsNullOrWhiteSpace(address))
          {
            list.Add(new Recipient(address.Trim()));
          }
        }
      }

      return list;
    }

    /// <summary>
    /// Adds those of more whose address, in any case, is not in list yet.
    /// </summary>
    public static void AddNew(List<Recipient> list, List<Recipient> more)
    {
      foreach (var recipient in more)
      {
        if (!list.Exists(r => String.Equals(r.Address, recipient.Address, StringComparison.OrdinalIgnoreCase)))
        {
          list.Add(recipient);
        }
      }
    }
  }
}
