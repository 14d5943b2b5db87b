/*
 * Pairs a task table handle with a URI string. Two locations are equal only when both the URI and
 * the handle match, and the hash combines the same two values.
 */
namespace IxlaNo.Tasks
{
    using System;
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://ixlano.example")]
    public class TaskTableLocation
        : IEquatable<TaskTableLocation>
    {
        private TaskTableHandle _taskTableHandle;
        private string _uri;

        public override int GetHashCode()
        {
            // With either part null, the hash falls back to the object's default hash rather than
            // combining the fields.
            if (_uri == null || _taskTableHandle == null)
                return base.GetHashCode();

            return _uri.GetHashCode() ^ _taskTableHandle.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TaskTableLocation);
        }

        public bool Equals(TaskTableLocation other)
        {
            if ((object)other == null)
                return false;

            if ((object)other == (object)this)
                return true;

            // The string == is an ordinal, case-sensitive comparison. The handles go through
            // TaskTableHandle's == operator, so two null handles count as equal and non-null ones
            // compare by task and instance name.
            return _uri == other.Uri && _taskTableHandle == other.TaskTableHandle;
        }

        public static bool operator ==(TaskTableLocation lhs, TaskTableLocation rhs)
        {
            if ((object)lhs == (object)rhs)
                return true;

            if ((object)lhs == null)
                return false;

            return lhs.Equals(rhs);
        }

        public static bool operator !=(TaskTableLocation lhs, TaskTableLocation rhs)
        {
            return !(lhs == rhs);
        }

        [DataMember]
        public TaskTableHandle TaskTableHandle
        {
            get { return _taskTableHandle; }
            set { _taskTableHandle = value; }
        }

        [DataMember]
        public string Uri
        {
            get { return _uri; }
            set { _uri = value; }
        }
    }
}
