/*
 * Describes a temporary table filled from a table-valued parameter, whose creation text is placed
 * ahead of the query that reads it. FormatCreateTable copies @ParameterName into #Name and can add
 * a clustered index on the id column.
 */
using System.Linq;
using System.Text;

namespace IxlaNo.Data
{
    public partial class SqlBuilder
    {
        private class TemporaryTable<T> : ITemporaryTable
        {
            public TemporaryTable(string name, string parameterName, bool createIndex)
            {
                Name = name;
                ParameterName = parameterName;
                CreateIndex = createIndex;
            }

            public string Name { get; set; }

            /// <summary>
            /// Fixed to "id", the column name given to the parameter DataTable and the one selected
            /// by the IN subquery.
            /// </summary>
            public string JoinColumnName { get { return "id"; } }

            public string ParameterName { get; set; }

            public bool CreateIndex { get; set; }

            public string FormatCreateTable()
            {
                StringBuilder result = new StringBuilder();
                result.AppendFormat("select * into #{0} from @{1}", Name, ParameterName);
                if (CreateIndex)
                {
                    result.AppendLine();
                    // When T is string no index statement is written, though the line break is
                    // still added.
                    if (typeof(T) != typeof(string))
                    {
                        result.AppendFormat("CREATE CLUSTERED INDEX [PK] ON #{0}({1})", Name, this.JoinColumnName);
                    }
                }

                return result.ToString();
            }
        }
    }
}
