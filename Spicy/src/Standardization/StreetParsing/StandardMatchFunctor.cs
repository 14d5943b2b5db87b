/*
 * Adapts a MatchTokenDelegate to the token-matcher interface, forwarding each Match call to it
 * unchanged.
 */
namespace Spicy.Standardization.StreetParsing
{
  public class StandardMatchFunctor : IStreetTokenFunctor
  {
    private MatchTokenDelegate _del;

    public StandardMatchFunctor(MatchTokenDelegate del)
    {
      _del = del;
    }

    public bool Match(StreetToken token)
    {
      return _del(token);  
    }
  }
}
