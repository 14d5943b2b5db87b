/*
 * Wraps the string a command handler returns, as a WCF data contract sent back from
 * ExecuteCommand.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Administration
{
    [DataContract(Namespace = "http://ixlano.com")]
    public class CommandResult
    {
        private string _result;

        public CommandResult(string result)
        {
            _result = result;
        }

        [DataMember]
        public string Result
        {
            get { return _result; }
            set { _result = value; }
        }
    }
}
