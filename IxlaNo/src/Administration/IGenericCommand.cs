/*
 * Declares the WCF contract remote callers use to list registered commands and to run one by name
 * with a key/value parameter array.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace IxlaNo.Administration
{
    [ServiceContract(Namespace = "http://ixlano.com")]
    public interface IGenericCommand
    {
        [OperationContract]
        CommandDefinition[] GetCommandDefinitions();

        [OperationContract]
        CommandResult ExecuteCommand(
            // command name
            string name,
            KeyValuePair<string,string>[] parameters);
    }

} // namespace IxlaNo.Administration
