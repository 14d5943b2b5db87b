/*
 * Column renderer that can create a sub-renderer for a sub-query over a table.
 */
namespace IxlaNo.Data
{
    public interface ISubQueryColumnRenderer<TRenderer> : IColumnRenderer
    {
        TRenderer CreateSubRenderer(string tableName, string returnColumnName);
    }
}
