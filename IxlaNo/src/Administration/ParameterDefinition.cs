/*
 * Names and describes one command parameter as a WCF data contract. Only the Name and Description
 * properties carry DataMember, so the public fields are not serialized separately.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Administration
{
    [DataContract(Namespace = "http://ixlano.com")]
    public class ParameterDefinition
    {
        public string _name;
        public string _description;

        public ParameterDefinition(string name, string description)
        {
            this._name = name;
            this._description = description;
        }

        [DataMember]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
    }
}
