/*
 * Describes a temporary table by name, join column and parameter name, and formats the statement
 * that creates it.
 */
#region
using System.Data.Common;
#endregion

namespace IxlaNo.Data
{
    public interface ITemporaryTable
    {
        string Name { get; set; }
        string JoinColumnName { get; }
        string ParameterName { get; set; }

        string FormatCreateTable();
    }
}
