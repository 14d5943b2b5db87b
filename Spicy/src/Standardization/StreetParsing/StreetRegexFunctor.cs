/*
 * Matches a token whose text contains a case-insensitive hit for the given pattern; an unanchored
 * pattern may match anywhere inside the text.
 */
using System.Text.RegularExpressions;

namespace Spicy.Standardization.StreetParsing
{
  public class StreetRegexFunctor : IStreetTokenFunctor
  {
    private Regex _regex;
    public StreetRegexFunctor(string regexString)
    {
      _regex = new Regex(regexString, RegexOptions.IgnoreCase);
    }

    public bool Match(StreetToken token)
    {
      return _regex.Match(token.TokenString).Success;
    }
  }
}
