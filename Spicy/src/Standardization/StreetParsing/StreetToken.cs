using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Text.RegularExpressions;
using IxlaNo.Collections;

namespace Spicy.Standardization.StreetParsing
{
  /// <summary>
  /// Represents pieces of a street. For example, "1234 Main St" is broken into pieces (Note: [brackets] are the tokens separating the pieces)
  /// [1234][ ][Main][ ][St]
  /// </summary>
  public class StreetToken
  {
    #region Fields
    /// <summary>
    /// The mappers and word set are static, so they are shared by every token; they are null until
    /// InitializeMappers runs, and each StreetTokenFactory constructor replaces them for all
    /// tokens.
    /// </summary>
    private static KnownWordMapper _streetTypeMapper;
    private static KnownWordMapper _unitTypeMapper;
    private static KnownWordMapper _ordinalMapper;
    private static KnownWordMapper _highwayMapper;
    private static HashSet<string> _englishWords;
    private string _tokenString;
    private int _numAtoms;
    /// <summary>
    /// Null until IsInDictionary is first read, then caches the lookup result.
    /// </summary>
    private bool? _inDictionary;
    private Lazy<bool> _allNum;
    private Lazy<bool> _allWord;
    private Lazy<bool> _PO;
    private Lazy<bool> _streetNumName;
    private Lazy<bool> _allWordOrNum;
    private Lazy<bool> _streetFraction;
    private List<Tuple<StreetToken, StreetToken>> _splitPairs;
    private List<Tuple<StreetToken, StreetToken>> _goodSplitPairs;
    private StreetTokenType _tokenType;
    private StreetTokenType _tokenTypeConstraint;
    private StreetTokenFactory _tokenFactory;
    #endregion

    /// <summary>
    /// Splits a leading number from trailing letters, e.g. "12th" gives "12" and "th".
    /// </summary>
    private static readonly Regex _numWordSplitRegex = new Regex(@"^(\d+)([a-z]+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex _wordNumSplitRegex = new Regex(@"^([a-z]+)(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Splits trailing digits off a single-digit fraction, e.g. "121/2" gives "12" and "1/2".
    /// </summary>
    private static readonly Regex _fractionSplitRegex = new Regex(@"^(\d+)(\d\/\d)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    #region Constructor and Initialization
    /// <summary>
    /// Regex tests are deferred through Lazy so a token pays only for the checks a caller actually
    /// reads.
    /// </summary>
    public StreetToken(string tokenString,StreetTokenFactory tokenFactory)
    {
      _tokenString = tokenString;
      _tokenFactory = tokenFactory;
      _allNum = new Lazy<bool>(() => StreetRegexHelper.IsAllNum(_tokenString));
      _allWord = new Lazy<bool>(() => StreetRegexHelper.IsAllWord(_tokenString));
      _PO = new Lazy<bool>(() => StreetRegexHelper.IsPO(_tokenString));
      _streetNumName = new Lazy<bool>(() => StreetRegexHelper.IsStreetNumName(_tokenString));
      _allWordOrNum = new Lazy<bool>(() => StreetRegexHelper.IsAllWordOrNum(_tokenString));
      _streetFraction = new Lazy<bool>(() => StreetRegexHelper.IsStreetFraction(_tokenString));
      _tokenType = StreetTokenType.None;
      // A fresh token stands for one atom; Join adds the counts of both sides.
      _numAtoms = 1;
    }

    /// <summary>
    /// Must run before any token's keyword, dictionary or edit-distance members are read, or those
    /// members hit a null field.
    /// </summary>
    public static void InitializeMappers(AbbreviationsMap map,HashSet<string> englishWords)
    {
      _streetTypeMapper = new KnownWordMapper(map.StreetMapPairs);
      _unitTypeMapper = new KnownWordMapper(map.UnitMapPairs);
      _ordinalMapper = new KnownWordMapper(map.OrdinalMapPairs);
      _highwayMapper = new KnownWordMapper(map.HighwayMapPairs);
      _englishWords = englishWords;
    }
    #endregion

    #region Properties
    /// <summary>
    /// Gets the number of Atoms found in TokenString
    /// </summary>
    public int NumAtoms { get { return _numAtoms; } }

    /// <summary>
    /// Gets or sets the type of token has been set by the parser. This value 
    /// should only take a singular bit flag value, and TokenString must be parsed out of the full 
    /// street string.
    /// </summary>
    public StreetTokenType TokenType
    {
      // Cannot have bit flags, exactly one flag is set, and "None" would be zero
      get { return _tokenType;}
      // The setter does not enforce the single-flag rule; callers must keep it.
      set { _tokenType = value;}
    }

    /// <summary>
    /// Gets or sets the type of token constraint on for the parser. That is, the TokenTypeConstraint is indicating what sort 
    /// of values the Token MUST be. Note that there may be more than one bit flag, 
    /// and it is possible that the street has not been parsed out of the full string.
    /// </summary>
    public StreetTokenType TokenTypeConstraint
    {
      // Can have multiple bit flag values AND None.
      get { return _tokenTypeConstraint; }
      set { _tokenTypeConstraint = value; }
    }

    /// <summary>
    /// Gets the underlying street string
    /// </summary>
    public string TokenString
    {
      get { return _tokenString; }
    }

    /// <summary>
    /// Gets whether the token is likely to be a street type, using known dictionaries.
    /// Not likely to be false-positive
    /// </summary>
    public bool IsStreetType
    {
      get { return _streetTypeMapper.HasWord(_tokenString);}
    }

    /// <summary>
    /// Gets whether the token is likely to be a unit type
    /// </summary>
    public bool IsUnitType
    {
      get { return _unitTypeMapper.HasWord(_tokenString);}
    }

    /// <summary>
    /// Gets whether the token is likely to be an ordinal (like "second" or "2nd"). Not likely to 
    /// be false-positive
    /// </summary>
    public bool IsOrdinal
    {
      get { return _ordinalMapper.HasWord(_tokenString);}
    }

    /// <summary>
    /// Gets whether this token is an exact match to a highway prefix (ie "OR" for "Oregon")
    /// </summary>
    public bool IsHighwayPrefix
    {
      get { return _highwayMapper.HasWord(_tokenString);}
    }

    /// <summary>
    /// For known street types, checks to see if the edit distance of the token is no more than a given 
    /// distance away, according to the limitations of KnownWordMapper
    /// </summary>
    /// <param name="distance">Edit distance, must be 0 or more</param>
    /// <returns></returns>
    public bool StreetTypeEditDistanceNoMoreThan(int distance)
    {
      return _streetTypeMapper.LikelyDistanceNoMoreThan(_tokenString, distance);
    }

    /// <summary>
    /// For known unit types, checks to see if the edit distance of the token is no more than a given 
    /// distance away, according to the limitations of KnownWordMapper
    /// </summary>
    /// <param name="distance">Edit distance, must be 0 or more</param>
    /// <returns></returns>
    public bool UnitTypeEditDistanceNoMoreThan(int distance)
    {
      return _unitTypeMapper.LikelyDistanceNoMoreThan(_tokenString, distance);
    }

    /// <summary>
    /// For known oridnals, checks to see if the edit distance of the token is no more than a given 
    /// distance away, according to the limitations of KnownWordMapper
    /// </summary>
    /// <param name="distance">Edit distance, must be 0 or more</param>
    /// <returns></returns>
    public bool OrdinalEditDistanceNoMoreThan(int distance)
    {
      return _ordinalMapper.LikelyDistanceNoMoreThan(_tokenString, distance);
    }

    /// <summary>
    /// Gets whether the token is all numeric. ie "1234"
    /// </summary>
    public bool IsAllNum { get { return _allNum.Value; } }

    /// <summary>
    /// Gets whether the token is all alpha. ie "Main". Note that a single letter ("W") is, therefore, alpha
    /// </summary>
    public bool IsAllWord { get { return _allWord.Value; } }

    /// <summary>
    /// Gets whether the token is a PO Box reference
    /// </summary>
    public bool IsPO { get { return _PO.Value; } }

    /// <summary>
    /// Gets whether the token contains both numbers and letters in an ordinal ("2nd"),
    /// or in a compass reference ("W"),or is just an ordinal ("second")
    /// </summary>
    public bool IsStreetNumName { get { return _streetNumName.Value; } }

    /// <summary>
    /// Gets whether the token is either all alphabet or all numeric, but not a mix ("Main" or "3345")
    /// </summary>
    public bool IsAllWordOrNum { get { return _allWordOrNum.Value; } }

    /// <summary>
    /// Gets whether the token is a street "fraction" (ie "1/2")
    /// </summary>
    public bool IsStreetFraction { get { return _streetFraction.Value;}}

    /// <summary>
    /// Gets whether the token is any of the known "KeywordStringHelper" types
    /// </summary>
    public bool IsExactKnownKeyword
    {
      get { return (IsStreetType || IsOrdinal || IsUnitType || IsPO || IsHighwayPrefix);}
    }

    /// <summary>
    /// Gets whether the token is in the defined english dictionary
    /// </summary>
    public bool IsInDictionary
    {
      get
      {
        if (!_inDictionary.HasValue)
        {
          // Lookup is exact and case-sensitive against the loaded word set.
          _inDictionary = _englishWords.Contains(_tokenString);
        }
        return _inDictionary.Value;
      }
    }

    /// <summary>
    /// Gets whether the token is likely to be part of the street
    /// </summary>
    public bool StreetName
    {
      get
      {
        // Exact keywords are excluded first, so "St" is never a street name here even though it is
        // all letters.
        if (IsExactKnownKeyword)
        {
          return false;
        }

        return (IsAllWord || IsStreetNumName);
      }
    }

    /// <summary>
    /// Gets whether the token can be split into two separate tokens
    /// </summary>
    public bool IsSplittable { get { return (SplitPairs.Count > 0); } }

    /// <summary>
    /// Gets whether the token contains "good splits", that is, splits in which both sub-tokens are exact known keywords
    /// </summary>
    public bool IsGoodSplittable { get { return (GoodSplitPairs.Count > 0); } }

    /// <summary>
    /// Gets a list split pairs, ordered by total length. 
    /// That is, given "WTStreet", gets the results: ["WTStreet"]
    /// and given "WTStr", gets the results: ["WT|Str","W|TStr"]
    /// Orders based on which piece contains the most exact keywords
    /// </summary>
    public List<Tuple<StreetToken, StreetToken>> SplitPairs
    {
      get
      {
        if (_splitPairs == null)
          _splitPairs = GenPossibleSplitPairs(false);

        return _splitPairs;
      }
    }

    /// <summary>
    /// Gets a list "good split" pairs (indicating that each sub-token is an exact known keyword).
    /// </summary>
    public List<Tuple<StreetToken, StreetToken>> GoodSplitPairs
    {
      get 
      {
        if(_goodSplitPairs==null)
          _goodSplitPairs = GenPossibleSplitPairs(true);

        return _goodSplitPairs;
      }
    }

    /// <summary>
    /// Gets whether the token is guessable as a keyword token
    /// </summary>
    public bool HasProbableToken { get { return (GetProbableTokenFlag() != StreetTokenType.None); } }

    /// <summary>
    /// Gets whether the token is known to be a keyword token, using 
    /// GetExactKeywordOrStreetTokenFlag. Note that StreetNames are included, 
    /// as are single alphas (which could be directionals)
    /// </summary>
    public bool HasExactKeywordToken
    {
      get { return (GetExactKeywordOrStreetTokenFlag() != StreetTokenType.None); }
    }
    #endregion

    #region Methods

    public override string ToString()
    {
      return (_tokenString + " Type: " + _tokenType.ToString());
    }

    /// <summary>
    /// Join two StreetTokens into one token
    /// </summary>
    public StreetToken Join(StreetToken token)
    {
      StreetToken newToken = _tokenFactory.CreateStreetToken(_tokenString + token._tokenString);
      // Atoms are summed so GenPossibleSplitPairs can refuse to re-split a joined token; e.g.
      // joining two single tokens gives NumAtoms 2.
      newToken._numAtoms = _numAtoms + token._numAtoms;
      return newToken;
    }

    /// <summary>
    /// Gets a StreetTokenType (multiple choices) indicating what sort of token the token is, 
    /// but will confine it only to "exact" values (such as known streettypes, known ordinals, etc)
    /// </summary>
    public StreetTokenType GetExactKeywordOrStreetTokenFlag()
    {
      // The exact orders below are a bit hairy, but test cases enforce proper choices.
      if (IsStreetType)
        return StreetTokenType.StreetType;

      // The order of checks decides the single flag returned; StreetType wins over every later
      // match, and moving a check changes the result for tokens that match several lists.
      if (IsStreetFraction)
        return StreetTokenType.StreetFraction;

      if (IsOrdinal)
        return StreetTokenType.Ordinal;

      if (IsUnitType)
        return StreetTokenType.UnitType;

      if (IsPO)
        return StreetTokenType.PO;

      if (IsStreetNumName)
        return StreetTokenType.StreetName;

      if (IsHighwayPrefix)
        return StreetTokenType.HighwayPrefix;

      // A lone letter may be a street name or the alpha part of a house or unit number, so several
      // flags are returned together.
      if (IsAllWord && (TokenString.Length == 1))
        return ((StreetTokenType.StreetName) | (StreetTokenType.StreetNumberAlpha) | (StreetTokenType.UnitNumberAlpha));

      return StreetTokenType.None;
    }

    /// <summary>
    /// Unlike the exact variant, this collects every plausible flag, so the result may have several
    /// bits set.
    /// </summary>
    public StreetTokenType GetProbableTokenFlag()
    {
      StreetTokenType returnVal = StreetTokenType.None;
      if (IsAllNum)
      {
        returnVal = returnVal | StreetTokenType.StreetNumber | StreetTokenType.StreetName |
                    StreetTokenType.POBoxNumber | StreetTokenType.UnitNumber | StreetTokenType.HighwayNumber;
      }

      if (IsStreetFraction)
        returnVal = returnVal | StreetTokenType.StreetFraction;

      if (IsStreetType)
        returnVal = returnVal | StreetTokenType.StreetName | StreetTokenType.StreetType;

      if (IsOrdinal)
        returnVal = returnVal | StreetTokenType.StreetName | StreetTokenType.Ordinal;

      if (IsUnitType)
        returnVal = returnVal | StreetTokenType.UnitType;

      if (IsPO)
        returnVal = returnVal | StreetTokenType.PO;

      if (IsInDictionary)
        returnVal = returnVal | StreetTokenType.StreetName | StreetTokenType.UnitNumberAlpha;

      if (IsStreetNumName)
        returnVal = returnVal | StreetTokenType.StreetName;

      if (IsHighwayPrefix)
        returnVal = returnVal | StreetTokenType.HighwayPrefix;

      if (IsAllWord && (TokenString.Length == 1))
        returnVal = returnVal | StreetTokenType.StreetName | StreetTokenType.StreetNumberAlpha | StreetTokenType.UnitNumberAlpha;

      // Fuzzy matching is the fallback only for all-letter tokens with no other match, e.g. a
      // one-letter typo of a known street type.
      if ((returnVal == StreetTokenType.None) && (IsAllWord))
      {
        if (StreetTypeEditDistanceNoMoreThan(1))
          returnVal = returnVal | StreetTokenType.StreetType;
        if (UnitTypeEditDistanceNoMoreThan(1))
          returnVal = returnVal | StreetTokenType.UnitType;
      }
      return returnVal;
    }
    #endregion

    #region Private parts of the whole

    /// <summary>
    /// Used in SplitPairs for sorting pairs with most exact known keywords
    /// </summary>
    class StreetTokenMaxLengthPairComparer : Comparer<Tuple<StreetToken, StreetToken>>
    {
      public override int Compare(Tuple<StreetToken, StreetToken> x, Tuple<StreetToken, StreetToken> y)
      {
        // Subtracts x from y so larger known lengths sort first (descending order).
        return GetMaxKnownTokenLength(y) - GetMaxKnownTokenLength(x);
      }

      /// <summary>
      /// Gets the number of exact characters present in the Pair
      /// </summary>
      private int GetMaxKnownTokenLength(Tuple<StreetToken, StreetToken> p)
      {
        // Scores a pair by the length of its longest exact-keyword piece; 0 when neither piece is
        // a keyword.
        if (p.Item1.IsExactKnownKeyword)
        {
          if (p.Item2.IsExactKnownKeyword)
          {
            return Math.Max(p.Item1.TokenString.Length, p.Item2.TokenString.Length);
          }

          return p.Item1.TokenString.Length;
        }

        if (p.Item2.IsExactKnownKeyword)
        {
          return p.Item2.TokenString.Length;
        }

        return 0;
      }
    }

    delegate bool StreetHelperDelegate(string streetString);
    
    /// <summary>
    /// Generates a list of split pairs
    /// </summary>
    private List<Tuple<StreetToken, StreetToken>> GenPossibleSplitPairs(bool onlyGood)
    {
      var returnList = new List<Tuple<StreetToken, StreetToken>>();

      // Tokens that are already keywords, number names, dictionary words or joined tokens are
      // returned unsplit with an empty list.
      if (IsStreetNumName || IsExactKnownKeyword)
        return returnList;

      // Only split ones that aren't in the dictionary
      if (IsInDictionary)
        return returnList;

      if (NumAtoms > 1)
        return returnList;

      bool pairSuccess = false;

      // Split points run from 1 to Length-2, so the second piece always has at least two
      // characters and the first at least one; tokens shorter than three characters get no
      // positional splits.
      for (int i = 1; i < (_tokenString.Length - 1); i++)
      {
        StreetToken goodFirst = _tokenFactory.CreateStreetToken(_tokenString.Substring(0, i));
        StreetToken goodSecond = _tokenFactory.CreateStreetToken(_tokenString.Substring(i, _tokenString.Length - i));

        // Create this pair so long as both are known "bits" of data 
        if (ShouldCreateSplit(goodFirst, goodSecond))
        {
          // If both are exact keywords, then AND set the token type constraint
          if (onlyGood)
            pairSuccess = SetTokenTypeConstraintForExactKeywordSplit(goodFirst, goodSecond);
          else
            pairSuccess = SetTokenTypeConstraintForProbableSplit(goodFirst, goodSecond);

          if (pairSuccess || !onlyGood)
            returnList.Add(new Tuple<StreetToken, StreetToken>(goodFirst, goodSecond));
        }
      }

      // Sort it, so that longest known tokens come first
      if (returnList.Count > 0)
        returnList.Sort(new StreetTokenMaxLengthPairComparer());

      // Regex splits are appended after the sort, so they always follow the positional splits and
      // may duplicate one of them.
      SplitRegex(onlyGood, returnList, _numWordSplitRegex);
      SplitRegex(onlyGood, returnList, _wordNumSplitRegex);
      SplitRegex(onlyGood, returnList, _fractionSplitRegex);

      return returnList;
    }

    private static bool ShouldCreateSplit(StreetToken fromBegin, StreetToken toEnd)
    {
      if (fromBegin.IsExactKnownKeyword || toEnd.IsExactKnownKeyword)
        return true;

      if (fromBegin.IsInDictionary && toEnd.IsInDictionary)
        return true;

      return false;
    }

    private void SplitRegex(bool onlyGood, List<Tuple<StreetToken,StreetToken>> splitPairs, Regex splitRegex)
    {
      Match m = splitRegex.Match(_tokenString);
      if(m.Success)
      {
        StreetToken goodFirst = _tokenFactory.CreateStreetToken(m.Groups[1].Captures[0].Value);
        StreetToken goodSecond = _tokenFactory.CreateStreetToken(m.Groups[2].Captures[0].Value);
        // Regex splits are always tested with the probable flags, even when onlyGood asks for
        // exact keywords.
        if(SetTokenTypeConstraintForProbableSplit(goodFirst,goodSecond) || !onlyGood)
        {
          splitPairs.Add(new Tuple<StreetToken, StreetToken>(goodFirst,goodSecond));
        }
      }
    }

    private static bool SetTokenTypeConstraintForExactKeywordSplit(StreetToken tokenOne, StreetToken tokenTwo)
    {
      tokenOne.TokenTypeConstraint = tokenOne.GetExactKeywordOrStreetTokenFlag();
      tokenTwo.TokenTypeConstraint = tokenTwo.GetExactKeywordOrStreetTokenFlag();

      return (tokenOne.HasExactKeywordToken && tokenTwo.HasExactKeywordToken);
    }

    private static bool SetTokenTypeConstraintForProbableSplit(StreetToken tokenOne, StreetToken tokenTwo)
    {
      tokenOne.TokenTypeConstraint = tokenOne.GetProbableTokenFlag();
      tokenTwo.TokenTypeConstraint = tokenTwo.GetProbableTokenFlag();

      return (tokenOne.HasProbableToken && tokenTwo.HasProbableToken);
    }
    #endregion
  }
}
