/*
 * Describes a command to run: its text, a command type, a timeout and a parameter collection. The
 * single-argument constructor treats the text as a stored procedure name. Clone builds a separate
 * parameter collection, so adding parameters to the copy leaves the original unchanged.
 */
using System;
using System.Data;

namespace IxlaNo.Data
{
    public class CommandWrapper
    {
        private int _timeout;
        /// <summary>
        /// Created once per wrapper and exposed without a setter, so callers add to it rather than
        /// replace it.
        /// </summary>
        private CommandParameterCollection _parameters = new CommandParameterCollection();

        public CommandWrapper(string storedProcedureName)
        {
            this.CommandText = storedProcedureName;
            this.CommandType = CommandType.StoredProcedure;
        }

        public CommandWrapper(string commandText, CommandType commandType)
        {
            this.CommandText = commandText;
            this.CommandType = commandType;
        }

        public string CommandText { get; set; }
        public CommandParameterCollection Parameters { get { return this._parameters; } }
        public int Timeout
        {
            get
            {
                return this._timeout;
            }

            set
            {
                this._timeout = value;
            }
        }

        public override string ToString()
        {
            return this.CommandText;
        }

        /// <summary>
        /// The clone keeps the text, the command type and the parameters; its Timeout starts at the
        /// default of zero.
        /// </summary>
        public CommandWrapper Clone()
        {
            var clone = new CommandWrapper(this.CommandText, this.CommandType);
            foreach (CommandParameter parameter in this._parameters)
            {
                // Each parameter is rebuilt with the constructor that matches whether it has a
                // length. Values are copied by reference, so a mutable value such as a list is
                // shared with the original.
                if (!parameter.Length.HasValue)
                {
                    clone._parameters.Add(new CommandParameter(parameter.Type, parameter.Name, parameter.Value));
                }
                else
                {
                    clone._parameters.Add(new CommandParameter(parameter.Type, parameter.Name, parameter.Value, parameter.Length.Value));
                }
            }

            return clone;
        }

        public CommandType CommandType { get; set; }
    }
}
