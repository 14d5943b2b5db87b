using System.ServiceModel;

namespace IxlaNo.Wcf
{
    /// <summary>
    /// Logs and marshals faults and traces the activity and operation of each call.
    /// </summary>
    public class StandardServiceHostConfiguration : IServiceHostConfiguration
    {
        public void Configure(ServiceHost host)
        {
            host.Description.Behaviors.FindOrCreate<FaultLoggingServiceBehavior>();
            host.Description.Behaviors.FindOrCreate<ActivityTracingServiceBehavior>();
        }
    }
}
