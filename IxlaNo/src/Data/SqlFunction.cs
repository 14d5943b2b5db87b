/*
 * Aggregate functions that a query may apply over a column.
 */
namespace IxlaNo.Data
{
    public enum SqlFunction
    {
        Count,
        Sum,
        Max,
        Min,
        Avg
    }
}
