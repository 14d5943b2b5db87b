using System.Text.RegularExpressions;

namespace Spicy.Standardization.StreetParsing
{
  /// <summary>
  /// Helper methods for values that must match specific patterns.
  /// </summary>
  public static class StreetRegexHelper
  {
    #region Private 
    private static readonly Regex _allnumRegex = new Regex("^\\d+$", RegexOptions.Compiled);
    private static readonly Regex _allwordRegex = new Regex("^[a-z]+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex _streetNumNameRegex = new Regex(@"^\d+(st|nd|th|rd)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Every part is optional, so the empty string also matches; examples that match are "P", "PO",
    /// "POB", "BOX" and "OX".
    /// </summary>
    private static readonly Regex _poRegex = new Regex(@"^((P|O|PO)?B?O?X?|BOX)$",
                                                      RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex _allWordOrNumRegex = new Regex(@"^(\d+|[a-z]+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Only single-digit fractions such as "1/2" match; "11/2" does not.
    /// </summary>
    private static readonly Regex _streetFractionRegex = new Regex(@"^\d\/\d$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    #endregion

    /// <summary>
    /// Checks to see if a string is all numeral
    /// </summary>
    /// <param name="possible">The string to check</param>
    /// <returns>True iff possible matches all numeral</returns>
    public static bool IsAllNum(string possible)
    {
      return _allnumRegex.Match(possible).Success;
    }

    /// <summary>
    /// Checks to see if a string is all word (letter [case insensitive])
    /// </summary>
    /// <param name="possible">The string to check</param>
    /// <returns>True iff possible matches all word</returns>
    public static bool IsAllWord(string possible)
    {
      return _allwordRegex.Match(possible).Success;
    }

    /// <summary>
    /// Checks to see if a string is a "string number name"
    /// </summary>
    /// <param name="possible">The string to check</param>
    /// <returns>True iff possible matches a number name (like "12th" or "4th")</returns>
    public static bool IsStreetNumName(string possible)
    {
      return _streetNumNameRegex.Match(possible).Success;
    }

    /// <summary>
    /// Checks to see if a string is all PO values, like P, B, O, PO, OB, etc.
    /// </summary>
    /// <param name="possible">The string to check</param>
    /// <returns>True iff possible matches any alphabetic or numeric combination that could be a PO Box reference.</returns>
    public static bool IsPO(string possible)
    {
      return _poRegex.Match(possible).Success;
    }

    /// <summary>
    /// Checks to see if a string is all alphabetic or all numeric, but not a mix of the two
    /// </summary>
    /// <param name="possible">The string to check</param>
    public static bool IsAllWordOrNum(string possible)
    {
      return _allWordOrNumRegex.Match(possible).Success;
    }

    public static bool IsStreetFraction(string possible)
    {
      return _streetFractionRegex.Match(possible).Success;
    }
  }
}
