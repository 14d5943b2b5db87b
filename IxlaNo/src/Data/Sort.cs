/*
 * Entry point that starts a new, empty sorting builder for a concept type.
 */
using System.Linq.Expressions;

namespace IxlaNo.Data
{
    public static class Sort
    {
        public static SortingDirectiveBuilder<TConcept> On<TConcept>()
        {
            return new SortingDirectiveBuilder<TConcept>();
        }
        
    }
}
