/*
 * Describes a command by name and parameter list as a WCF data contract, the shape
 * GenericCommandService returns from GetCommandDefinitions.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Administration
{
    [DataContract(Namespace = "http://ixlano.com")]
    public class CommandDefinition
    {
        private string _name;
        private ParameterDefinition[] _parameters;

        /// <summary>
        /// The array reference is stored as passed, so later changes the caller makes to its
        /// elements show through Parameters.
        /// </summary>
        public CommandDefinition(string name, ParameterDefinition[] parameters)
        {
            this._name = name;
            _parameters = parameters;
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember]
        public ParameterDefinition[] Parameters
        {
            get { return _parameters; }
            set { _parameters = value; }
        }
    }
}
