/*
 * String constants for method names, so that code comparing or looking up methods by name shares
 * one spelling.
 */
namespace IxlaNo.Data
{
    internal static class MethodNames
    {
        public const string AnyOf = "AnyOf";
        public const string TupleFrom = "TupleFrom";
        public const string SelectAnyOf = "SelectAnyOf";
        public const string Select = "Select";
        public const string AsEnumerable = "AsEnumerable";
    }
}
