/*
 * Extension helpers that run getter delegates against objects, either yielding the values as a
 * sequence or packing two to five values into a Tuple.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaNo.Data
{
  public static class LambdaExpressionsExtensions
  {
    /// <summary>
    /// Select is deferred, so the getters only run when the result is enumerated, once per
    /// enumeration; getters x =&gt; x.A and x =&gt; x.B yield [A, B] in that order.
    /// </summary>
    public static IEnumerable<TColumn> AnyOf<TConcept, TColumn>(this TConcept concept, params Func<TConcept, TColumn>[] getters)
    {
      return getters.Select(getter => getter(concept));
    }

    /// <summary>
    /// Flattens concept by concept: concepts [c1, c2] with getters [g1, g2, g3] yield six values
    /// ordered c1g1, c1g2, c1g3, c2g1, c2g2, c2g3; an empty concept sequence yields nothing.
    /// </summary>
    public static IEnumerable<TColumn> SelectAnyOf<TConcept, TColumn>(this IEnumerable<TConcept> concepts, params Func<TConcept, TColumn>[] getters)
    {
      return concepts.SelectMany(concept => getters.Select(getter => getter(concept)));
    }

    /// <summary>
    /// Unlike AnyOf, these TupleFrom overloads call every getter immediately, in argument order,
    /// and each tuple item keeps its own column type.
    /// </summary>
    public static Tuple<TColumn1, TColumn2> TupleFrom<TConcept, TColumn1, TColumn2>(this TConcept concept, Func<TConcept, TColumn1> firstGetter, Func<TConcept, TColumn2> secondGetter)
    {
      return Tuple.Create(firstGetter(concept), secondGetter(concept));
    }

    public static Tuple<TColumn1, TColumn2, TColumn3> TupleFrom<TConcept, TColumn1, TColumn2, TColumn3>(this TConcept concept, Func<TConcept, TColumn1> firstGetter, Func<TConcept, TColumn2> secondGetter, Func<TConcept, TColumn3> thirdGetter)
    {
      return Tuple.Create(firstGetter(concept), secondGetter(concept), thirdGetter(concept));
    }

    public static Tuple<TColumn1, TColumn2, TColumn3, TColumn4> TupleFrom<TConcept, TColumn1, TColumn2, TColumn3, TColumn4>(this TConcept concept, Func<TConcept, TColumn1> firstGetter, Func<TConcept, TColumn2> secondGetter, Func<TConcept, TColumn3> thirdGetter, Func<TConcept, TColumn4> fourthGetter)
    {
      return Tuple.Create(firstGetter(concept), secondGetter(concept), thirdGetter(concept), fourthGetter(concept));
    }

    public static Tuple<TColumn1, TColumn2, TColumn3, TColumn4, TColumn5> TupleFrom<TConcept, TColumn1, TColumn2, TColumn3, TColumn4, TColumn5>(this TConcept concept, Func<TConcept, TColumn1> firstGetter, Func<TConcept, TColumn2> secondGetter, Func<TConcept, TColumn3> thirdGetter, Func<TConcept, TColumn4> fourthGetter, Func<TConcept, TColumn5> fifthGetter)
    {
      return Tuple.Create(firstGetter(concept), secondGetter(concept), thirdGetter(concept), fourthGetter(concept), fifthGetter(concept));
    }
  }
}
