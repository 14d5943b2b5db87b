/*
 * Base class for a persisted unit of work: properties marked SqlColumn map to table columns, and
 * DataMember ones are serialized. A new task starts with priority 5, the singleton instance name
 * and no ID. The ID can be assigned only while it is null. Clone copies the writable state into a
 * fresh instance of the same runtime type that has no ID.
 */
using IxlaNo.Reflection;
using IxlaNo.Tasks.Server;
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace IxlaNo.Tasks
{
    [DataContract(Namespace = "http://ixlano.com")]
    public abstract class Task : ICloneable
    {
        #region Fields

        /// <summary>
        /// Null until an ID is assigned.
        /// </summary>
        private int? _id;
        private string _logMessage = string.Empty;

        #endregion

        #region Construction

        protected Task()
        {
            Priority = 5;
            InstanceName = SingletonInstanceName;
        }
        #endregion

        #region Properties

        public TaskTableHandle TaskTableHandle
        {
            // Built on each read from the runtime type, so a subclass instance reports a handle
            // for its own type.
            get { return new TaskTableHandle(GetType(), InstanceName); }
        }

        [SqlColumn("id")]
        [DataMember]
        public int? ID // Null means hasn't been inserted into database
        {
            get { return _id; }
            set
            {
                // Once the ID holds a value, any further assignment throws, including the same
                // number or null. While it is null it may be set repeatedly.
                if (_id != null)
                    throw new InvalidOperationException();
                _id = value;
            }
        }

        [SqlColumn("taskstatus")]
        [DataMember]
        public TaskStatus? TaskStatus { get; set; }

        [SqlColumn("logmessage"), SqlLength(SqlLengthAttribute.Max), SqlNullable]
        [DataMember]
        public string LogMessage // (Can be used for error messages)
        {
            get { return _logMessage; }
            // Null is stored as an empty string, so readers never get null back.
            set { _logMessage = value ?? string.Empty; }
        }

        [SqlColumn("priority")]
        [DataMember]
        public int Priority { get; set; }

        [SqlColumn("retries")]
        [DataMember]
        public int Retries { get; set; }

        [SqlColumn("inserteddate")]
        [DataMember]
        public DateTime? InsertedDate { get; set; }

        [SqlColumn("modifieddate")]
        [DataMember]
        public DateTime? ModifiedDate { get; set; }

        [SqlColumn("processbegindate"), SqlNullable]
        [DataMember]
        public DateTime? ProcessBeginDate { get; set; }

        [SqlColumn("processenddate"), SqlNullable]
        [DataMember]
        public DateTime? ProcessEndDate { get; set; }

        [SqlColumn("instance_id")]
        [DataMember]
        public int InstanceID { get; set; }

        [DataMember]
        public string InstanceName { get; set; }

        #endregion

        #region Public Methods

        public object Clone()
        {
            // Requires the runtime type to have a public parameterless constructor. The new object
            // starts with its constructor's defaults, which are then overwritten.
            object item = Activator.CreateInstance(this.GetType());

            PropertyInfo[] itemProperties = item.GetType().GetProperties();

            int counter = 0;
            foreach (PropertyInfo myPropertyInfo in this.GetType().GetProperties())
            {
                // ID is skipped so the copy keeps a null ID. Read-only properties such as
                // TaskTableHandle are skipped through CanWrite.
                if (myPropertyInfo.CanWrite && myPropertyInfo.Name != "ID")
                {
                    // Both property arrays come from the same runtime type and are paired by
                    // position through counter. Counter also advances for skipped properties so
                    // the positions stay aligned.
                    itemProperties[counter].SetValue(item, myPropertyInfo.GetValue(this, null), null);
                }
                counter++;
            }

            return item;
        }

        #endregion

        #region Constants

        public static readonly string SingletonInstanceName = string.Empty;

        /// <summary>
        /// Use with demultiplexers tasks in order to retain its original InstanceName.
        /// Use provider with GetMultipleNextTasks() to retrieve tasks with this
        /// InstanceName without instantiating a dispatcher pointing to it.
        /// </summary>
        public static readonly string DemultiplexingSourceInstanceName = "Source";

        #endregion
    }
}
