/*
 * Combines several token matchers with a logical OR.
 */
namespace Spicy.Standardization.StreetParsing
{
  public class CompositeOrFunctor : IStreetTokenFunctor
  {
    private IStreetTokenFunctor[] _funcs;

    public CompositeOrFunctor(IStreetTokenFunctor[] funcs)
    {
      _funcs = funcs;
    }

    public bool Match(StreetToken token)
    {
      // Stops at the first matcher that accepts the token; an empty array yields false.
      foreach (IStreetTokenFunctor functor in _funcs)
      {
        if (functor.Match(token))
          return true;
      }
      return false;
    }
  }
}
