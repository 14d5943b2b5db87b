/*
 * Text-search filter settings: the filter text, and whether it matches as a Like pattern or
 * exactly.
 */
#region using
#endregion

namespace IxlaNo.Tasks
{
    public interface ITextSearchFilter
    {
        string FilterByText { get; set; }
        MatchType MatchType { get; set; }
    }

    public enum MatchType
    {
        Like,
        Exact
    }
}
