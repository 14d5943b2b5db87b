/*
 * Comparison operators available when building SQL conditions, including Like and NotLike.
 */
namespace IxlaNo.Data
{
    public enum SqlComparisonOperator
    {
        Equal,
        NotEqual,
        GreaterThan,
        LessThan,
        GreaterThanOrEqualTo,
        LessThanOrEqualTo,
        Like,
        NotLike
    }
}
