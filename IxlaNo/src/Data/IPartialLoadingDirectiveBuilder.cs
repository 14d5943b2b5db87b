/*
 * Internal builder side of a partial-loading directive, which produces the directive through
 * GetDirective.
 */
namespace IxlaNo.Data
{
    internal interface IPartialLoadingDirectiveBuilder
    {
        bool ExcludeAll { get; }
        IPartialLoadingDirective GetDirective();
        bool IsEmpty();
    }
}
