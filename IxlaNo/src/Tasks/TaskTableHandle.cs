/*
 * Identifies a task table by a task name plus an instance name and serializes both as
 * data-contract members. The friendly-name form is "Task" when the instance is the singleton
 * instance and "Task.Instance" otherwise. Parse reads that form back, and equality and hashing
 * compare both names.
 */
namespace IxlaNo.Tasks
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://ixlano.example")]
    public class TaskTableHandle
        : IEquatable<TaskTableHandle>
    {
        private string _taskName;
        private string _instanceName = IxlaNo.Tasks.Task.SingletonInstanceName;

        public TaskTableHandle()
        {
        }

        public TaskTableHandle(Type taskType)
            : this(taskType, IxlaNo.Tasks.Task.SingletonInstanceName)
        {
        }

        public TaskTableHandle(Type taskType, string instanceName)
        {
            // Only the type's short Name is kept, without its namespace, so same-named types in
            // different namespaces give equal handles.
            _taskName = taskType.Name;

            // Goes through the property so that a null instance name becomes the singleton
            // instance name.
            InstanceName = instanceName;
        }

        public static TaskTableHandle Parse(string friendlyName)
        {
            // Only zero or one '.' is accepted. For example, "Build" gives the singleton instance,
            // "Build.Nightly" gives instance "Nightly", and "a.b.c" throws.
            var parts = friendlyName.Split('.');

            var result = new TaskTableHandle();

            if (parts.Length == 1)
            {
                result.TaskName = parts[0];
                result.InstanceName = IxlaNo.Tasks.Task.SingletonInstanceName;
            }
            else if (parts.Length == 2)
            {
                result.TaskName = parts[0];
                result.InstanceName = parts[1];
            }
            else
                throw new InvalidOperationException();

            return result;
        }

        [DataMember]
        public string TaskName
        {
            get { return _taskName; }
            set { _taskName = value; }
        }

        [DataMember]
        public string InstanceName
        {
            get { return _instanceName; }
            // A null value is stored as the singleton instance name, so the setter never leaves
            // this field null.
            set { _instanceName = value ?? IxlaNo.Tasks.Task.SingletonInstanceName; }
        }

        public override string ToString()
        {
            return GetFriendlyName();
        }

        public override int GetHashCode()
        {
            if (_taskName == null || _instanceName == null)
                return base.GetHashCode();

            // The hash XORs the two names' hashes, matching Equals, which compares exactly these
            // two values.
            return _taskName.GetHashCode() ^ _instanceName.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var other = obj as TaskTableHandle;

            return Equals(other);
        }

        public bool Equals(TaskTableHandle other)
        {
            if ((object)other == null)
                return false;

            return this.TaskName == other.TaskName && this.InstanceName == other.InstanceName;
        }

        public static bool operator ==(TaskTableHandle lhs, TaskTableHandle rhs)
        {
            // Same reference, including both null, counts as equal before any member is touched.
            if ((object)lhs == (object)rhs)
                return true;
            // A null left side with a non-null right side is unequal. A non-null left side defers
            // to Equals, which handles a null right side.
            if ((object)lhs == null)
                return false;
            return lhs.Equals(rhs);
        }

        public static bool operator !=(TaskTableHandle lhs, TaskTableHandle rhs)
        {
            return !(lhs == rhs);
        }

        public string GetFriendlyName()
        {
            // The singleton instance is left out, so Parse on the result rebuilds an equal handle.
            if (_instanceName == IxlaNo.Tasks.Task.SingletonInstanceName)
                return _taskName;

            return _taskName + "." + _instanceName;
        }
    }
}
