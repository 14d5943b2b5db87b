/*
 * Builds a WCF ServiceEndpoint from a contract description.
 */
using System.ServiceModel.Description;

namespace IxlaNo.Wcf
{
    public interface IServiceEndpointFactory
    {
        ServiceEndpoint CreateServiceEndpoint(ContractDescription description);
    }
}
