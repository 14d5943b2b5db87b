/*
 * Pairs a command with the temporary tables it relies on, and writes each table's creation
 * statement into a command text builder.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IxlaNo.Data
{
    public class SubQuery
    {
        public SubQuery(CommandWrapper command, IEnumerable<ITemporaryTable> temporaryTables)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            this.Command = command;
            // A null sequence becomes an empty list, and the items are copied, so later changes to
            // the caller's collection do not show here.
            this.TemporaryTables = new List<ITemporaryTable>(temporaryTables ?? new ITemporaryTable[0]);
        }

        public CommandWrapper Command { get; }

        public IReadOnlyList<ITemporaryTable> TemporaryTables { get; }

        /// <summary>
        /// Appends one line per table in list order and returns the same builder for chaining.
        /// </summary>
        public StringBuilder AppendCreateTemporaryTables(StringBuilder commandText)
        {
            if (this.TemporaryTables != null)
            {
                foreach (ITemporaryTable tempTable in this.TemporaryTables)
                {
                    commandText.AppendLine(tempTable.FormatCreateTable());
                }
            }

            return commandText;
        }
    }
}
