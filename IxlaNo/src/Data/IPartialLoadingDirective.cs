/*
 * Internal contract for comparing, merging and emptiness-testing partial-loading directives, with
 * GetBuilder converting a directive back into its builder.
 */
namespace IxlaNo.Data
{
    internal interface IPartialLoadingDirective
    {
        bool IsEquivalent(IPartialLoadingDirective other);
        bool IsSupersetOf(IPartialLoadingDirective other);
        IPartialLoadingDirective Merge(IPartialLoadingDirective other);
        IPartialLoadingDirectiveBuilder GetBuilder();
        bool IsEmpty();
    }
}
