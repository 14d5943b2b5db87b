/*
 * Declares a marker interface with no members of its own.
 */
namespace IxlaNo.Data
{
    public interface IPagedQueryHandler
    {
    }
}
