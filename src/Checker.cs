/*
 * Throws an ArgumentNullException carrying the given name when the value is null.
 */
namespace Rendario.Mail
{
  using System;

  public static class Checker
  {
    public static void CheckNotNull(object value, string name)
    {
      if (value == null)
      {
        throw new ArgumentNullException(name);
      }
    }
  }
}
