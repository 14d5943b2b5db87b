using System;
using System.Collections.Generic;

namespace Spicy.Standardization.StreetParsing
{
  public class KnownWordMapper
  {
    #region Private members, enumerations, etc
    private readonly Dictionary<string, string> _wordMap = new Dictionary<string, string>();
    #endregion

    
    /// <summary>
    /// Only the first 30 characters take part in edit-distance tests; each extra character counts
    /// as one edit.
    /// </summary>
    public const int EditMaxLength = 30;
    private static readonly EditDistanceCalculator _editDistanceCalculator = new EditDistanceCalculator(EditMaxLength);
   
    /// <summary>
    /// Constructor
    /// </summary>
    public KnownWordMapper(IEnumerable<KeyValuePair<string,string>> dictEnum)
    {
      foreach (var keyValuePair in dictEnum)
      {
        // Dictionary.Add throws on a duplicate key, so the abbreviation lists must not repeat a
        // key.
        _wordMap.Add(keyValuePair.Key, keyValuePair.Value);
      }
    }

    /// <summary>
    /// Checks if a string is indeed a KnownWord
    /// </summary>
    /// <param name="possible">Possible KnownWord</param>
    /// <returns>True iff possible matches a known word</returns>
    public bool HasWord(string possible)
    {
      return _wordMap.ContainsKey(possible);
    }

    /// <summary>
    /// Checks if the string's "likely edit distance" is no more than a certain value.
    /// </summary>
    /// <param name="possible">Posisble known word</param>
    /// <param name="distance">Must be 0 or higher</param>
    /// <returns></returns>
    public bool LikelyDistanceNoMoreThan(string possible, int distance)
    {
      if (distance < 0 )
        throw new ArgumentOutOfRangeException("distance");

      // An exact hit is accepted before any length check, so a long known word still matches.
      if (_wordMap.ContainsKey(possible))
        return true;

      // Check the first MaxLength characters
      var lengthString = new LimitedLengthString(possible, EditMaxLength);
      
      // if the excess length is more than the distance, then we're done; we need to try at least distance changes
      // to just hit the end of the string
      if (lengthString.ExcessLength > distance)
        return false;

      // If the excess length is exactly the distance, then we really need to return 
      // whether the first amount is a word, as any other edit distance still need more than 
      // distance to change
      if (lengthString.ExcessLength == distance)
        return _wordMap.ContainsKey(lengthString.Base);

      // The remaining budget for the first 30 characters; e.g. distance 2 with 1 excess character
      // leaves 1.
      int innerDistance = distance - lengthString.ExcessLength;

      foreach (var startWord in _wordMap.Keys)
      {
        if ((_editDistanceCalculator.GetEditDistance(lengthString.Base, startWord, innerDistance) + lengthString.ExcessLength) <= distance)
          return true;
      }
      return false;
    }
  }
}
