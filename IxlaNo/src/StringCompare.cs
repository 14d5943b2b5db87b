/*
 * Compares and hashes strings without regard to case, and treats null, empty and whitespace-only
 * strings as one equal value, so that equal strings also hash equally.
 */
using System;

namespace IxlaNo
{
  public static class StringCompare
  {
    /// <summary>
    /// Examples: (null, "  ") gives true, ("Abc", "abc") gives true, and ("", "x") gives false.
    /// Non-blank strings are not trimmed, so " a" and "a" differ.
    /// </summary>
    public static bool EqualTreatingNullOrWhiteSpaceAsEmpty(string a, string b)
    {
      if (!String.IsNullOrWhiteSpace(a) &&
        !String.IsNullOrWhiteSpace(b))
      {
        return a.Equals(b, StringComparison.OrdinalIgnoreCase);
      }
      else if (String.IsNullOrWhiteSpace(a) &&
        String.IsNullOrWhiteSpace(b))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Hashes as EqualTreatingNullOrWhiteSpaceAsEmpty compares: ignoring case, a blank string as 0.
    /// </summary>
    public static int HashTreatingNullOrWhiteSpaceAsEmpty(string a)
    {
      return String.IsNullOrWhiteSpace(a) ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(a);
    }
  }
}
