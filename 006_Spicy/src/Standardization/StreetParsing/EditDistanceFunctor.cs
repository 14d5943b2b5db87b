using System.Collections.Generic;

namespace Spicy.Standardization.StreetParsing
{
  public class EditDistanceFunctor : IStreetTokenFunctor
  {
    private readonly int _maxDist;
    private readonly EditDistanceNoMoreThanDelegate _del;
    /// <summary>
    /// Maps the names accepted in edit-distance patterns to their helper delegates; other names
    /// throw KeyNotFoundException in the constructor.
    /// </summary>
    private static Dictionary<string, EditDistanceNoMoreThanDelegate> _cache;
    
    static EditDistanceFunctor()
    {
      _cache = new Dictionary<string, EditDistanceNoMoreThanDelegate>();
      _cache.Add("StreetType", StreetTokenHelper.StreetTypeEditDistanceNoMoreThan);
      _cache.Add("UnitType", StreetTokenHelper.UnitTypeEditDistanceNoMoreThan);
      _cache.Add("Ordinal", StreetTokenHelper.OrdinalEditDistanceNoMoreThan);
    }

    /// <summary>
    /// Constructors. Name must be one of StreetType, UnitType, or Ordinal
    /// </summary>
    public EditDistanceFunctor(string name, int dist)
    {
      _maxDist = dist;
      _del = _cache[name];
    }

    public bool Match(StreetToken token)
    {
      return _del.Invoke(token, _maxDist);
    }
  }
}
