/*
 * Restricts a task query to rows whose taskstatus column on the primary table equals a single
 * status.
 */
using IxlaNo.Tasks.Server;
using System.Runtime.Serialization;

namespace IxlaNo.Tasks
{
    [DataContract(Namespace = "http://ixlano.com")]
    public class TaskStatusFilter : TaskFilter
    {
        #region Construction

        public TaskStatusFilter()
        {
        }

        public TaskStatusFilter(TaskStatus taskStatus)
        {
            TaskStatus = taskStatus;
        }

        #endregion

        #region Properties

        [DataMember]
        public TaskStatus TaskStatus { get; set; }

        #endregion

        #region Overrides

        public override void ProcessFilter(IxlaNo.Data.SqlBuilder builder)
        {
            // The enum is converted to its underlying value and then to a string, so the condition
            // compares against the numeric value, not the status name.
            builder.AddWhere(builder.PrimaryTableAlias, "taskstatus", IxlaNo.Reflection.EnumHelper.GetUnderlyingObjectOfEnum(this.TaskStatus).ToString());
        }

        #endregion
    }
}
