/*
 * Matches a token when its edit distance to a named word list (street type, unit type or ordinal)
 * is within a fixed bound, through a delegate picked by name.
 */
using System.Collections.Generic;

namespace Spicy.Standardization.StreetParsing
{
  public class EditDistanceFunctor : IStreetTokenFunctor
  {
    private readonly int _maxDist;
    private readonly EditDistanceNoMoreThanDelegate _del;
    /// <summary>
    /// Shared by all instances and filled once in the static constructor.
    /// </summary>
    private static Dictionary<string, EditDistanceNoMoreThanDelegate> _delegatesByName;
    
    static EditDistanceFunctor()
    {
      _delegatesByName = new Dictionary<string, EditDistanceNoMoreThanDelegate>();
      _delegatesByName.Add("StreetType", StreetTokenHelper.StreetTypeEditDistanceNoMoreThan);
      _delegatesByName.Add("UnitType", StreetTokenHelper.UnitTypeEditDistanceNoMoreThan);
      _delegatesByName.Add("Ordinal", StreetTokenHelper.OrdinalEditDistanceNoMoreThan);
    }

    /// <summary>
    /// Constructors. Name must be one of StreetType, UnitType, or Ordinal
    /// </summary>
    public EditDistanceFunctor(string name, int dist)
    {
      _maxDist = dist;
      // An unrecognized name throws KeyNotFoundException here, at construction, rather than later
      // in Match.
      _del = _delegatesByName[name];
    }

    public bool Match(StreetToken token)
    {
      return _del.Invoke(token, _maxDist);
    }
  }
}
