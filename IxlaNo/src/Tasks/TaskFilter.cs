/*
 * Base for query filters; each subclass adds its own conditions to a SqlBuilder.
 */
using IxlaNo.Data;
using System.Runtime.Serialization;

namespace IxlaNo.Tasks
{
    [DataContract(Namespace = "http://ixlano.com")]
    public abstract class TaskFilter
    {
        public abstract void ProcessFilter(SqlBuilder builder);
    }
}
