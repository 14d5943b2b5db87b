/*
 * Turns a pattern string into a token matcher. Text wrapped in angle brackets names one or more
 * helper checks joined by '|' for an OR, and a bracketed number after a name asks for an
 * edit-distance match. Text wrapped in braces is a regular expression. Three private factories
 * build the pieces: named checks come from a dictionary filled once per factory instance, regex
 * matchers are cached by pattern, and edit-distance matchers are new on each call.
 */
using System;
using System.Collections.Generic;
using IxlaNo.Logging;

namespace Spicy.Standardization.StreetParsing
{
  public class FunctorFactory
  {
    private readonly EditDistanceFunctorFactory _edFactory = new EditDistanceFunctorFactory();
    private readonly StandardMatchFunctorFactory _stanFactory = new StandardMatchFunctorFactory();
    private readonly StreetRegexFunctorFactory _regexFactory = new StreetRegexFunctorFactory();

    /// <summary>
    /// Any other shape, such as plain text or mismatched delimiters, yields null, and a null
    /// argument throws on StartsWith. For example, "&lt;StreetType[1]|UnitType&gt;" loses its outer
    /// brackets, splits into "StreetType[1]" and "UnitType", and becomes an OR of an edit-distance
    /// matcher and the shared UnitType matcher.
    /// </summary>
    public IStreetTokenFunctor CreateMatchTokenFunctor(string matchString)
    {
      IStreetTokenFunctor returnFunctor = null;
      if (matchString.StartsWith("<") && matchString.EndsWith(">"))
      {
        matchString = matchString.Substring(1, matchString.Length - 2);
        if (matchString.Contains("|"))
        {
          string[] split = matchString.Split('|');
          IStreetTokenFunctor[] internalFunctors = new IStreetTokenFunctor[split.Length];
          for (int i = 0; i < internalFunctors.Length; i++)
          {
            internalFunctors[i] = GetNonCompositeFunctor(split[i]);
          }
          returnFunctor = new CompositeOrFunctor(internalFunctors);
        }
        else
        {
          returnFunctor = GetNonCompositeFunctor(matchString);
        }
      }
      else if (matchString.StartsWith("{") && matchString.EndsWith("}"))
      {
        matchString = matchString.Substring(1, matchString.Length - 2);
        returnFunctor = _regexFactory.CreateStreetRegex(matchString);
      }

      return returnFunctor;
    }

    private IStreetTokenFunctor GetNonCompositeFunctor(string matchString)
    {
      // For "Ordinal[2]", the split on '[' gives "Ordinal" and "2]", and dropping the last
      // character leaves "2". Int32.Parse throws FormatException for a non-number, and any text
      // after a second '[' is ignored.
      if (matchString.Contains("[") && matchString.Contains("]"))
      {
        string[] split = matchString.Split('[');
        string cat = split[0];
        int dist = Int32.Parse(split[1].Substring(0, split[1].Length - 1));
        return _edFactory.CreateEditDistanceFunctor(cat, dist);  
      }
      return _stanFactory.CreateStandardMatchFunctor(matchString);
    }

    #region Private Classes
    private class StandardMatchFunctorFactory
    {
      public StandardMatchFunctorFactory()
      {
        try
        {
          AddFunctor("AllNum", StreetTokenHelper.AllNum);
          AddFunctor("AllWord", StreetTokenHelper.AllWord);
          AddFunctor("PO", StreetTokenHelper.PO);
          AddFunctor("StreetNumName", StreetTokenHelper.StreetNumName);
          AddFunctor("AllWordOrNum", StreetTokenHelper.AllWordOrNum);
          AddFunctor("StreetType", StreetTokenHelper.StreetType);
          AddFunctor("UnitType", StreetTokenHelper.UnitType);
          AddFunctor("Ordinal", StreetTokenHelper.Ordinal);
          AddFunctor("StreetName", StreetTokenHelper.StreetName);
          AddFunctor("HighwayPrefix", StreetTokenHelper.HighwayPrefix);
          AddFunctor("StreetFraction", StreetTokenHelper.StreetFraction);
        }
        catch (Exception e)
        {
          SystemLog.LogException(e);
          throw;
        }
      }

      private readonly Dictionary<string, StandardMatchFunctor> _matchFuncMap = new Dictionary<string, StandardMatchFunctor>();

      /// <summary>
      /// Returns the same instance on every call with a given name within this factory; an
      /// unregistered name throws KeyNotFoundException.
      /// </summary>
      public StandardMatchFunctor CreateStandardMatchFunctor(string cat)
      {
        return _matchFuncMap[cat];
      }

      private void AddFunctor(string name, MatchTokenDelegate del)
      {
        _matchFuncMap.Add(name, (new StandardMatchFunctor(del)));
      }
    }

    private class StreetRegexFunctorFactory
    {
      private readonly Dictionary<string, StreetRegexFunctor> _cache = new Dictionary<string, StreetRegexFunctor>();

      public StreetRegexFunctor CreateStreetRegex(string regexString)
      {
        // The exact pattern text is the key, so patterns that differ only in letter case get
        // separate matchers.
        if (!_cache.ContainsKey(regexString))
        {
          _cache.Add(regexString, new StreetRegexFunctor(regexString));
        }
        return _cache[regexString];
      }
    }

    private class EditDistanceFunctorFactory
    {
      public EditDistanceFunctor CreateEditDistanceFunctor(string name, int dist)
      {
        return new EditDistanceFunctor(name, dist);
      }
    }
    #endregion
  }
}
