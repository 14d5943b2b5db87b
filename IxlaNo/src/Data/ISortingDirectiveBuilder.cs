/*
 * Internal builder that yields a SortingDirective for one concept type.
 */
namespace IxlaNo.Data
{
    internal interface ISortingDirectiveBuilder<TConcept>
    {
        SortingDirective<TConcept> GetDirective();
        bool IsEmpty();
    }
}
