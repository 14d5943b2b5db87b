/*
 * Implements the public store methods as a template. Register and unregister first check the
 * output table name, then pass it to an abstract core method that a subclass supplies. Reads go
 * straight to the read core method without any check.
 */
using System;

namespace IxlaNo.Tasks.Server
{
    public abstract class DemultiplexingOutputStoreBase : IDemultiplexingOutputStore
    {
        protected abstract string[] GetOutputsCore(Type taskType);

        protected abstract void RegisterOutputCore(Type taskType, string outputName);

        protected abstract void UnregisterOutputCore(Type taskType, string outputName);

        public void RegisterOutput(Type taskType, string outputTableName)
        {
            VerifyIsLegalOutputTableName(outputTableName);

            RegisterOutputCore(taskType, outputTableName);
        }

        public void UnregisterOutput(Type taskType, string outputTableName)
        {
            VerifyIsLegalOutputTableName(outputTableName);

            UnregisterOutputCore(taskType, outputTableName);
        }

        public string[] GetOutputs(Type taskType)
        {
            return GetOutputsCore(taskType);
        }

        /// <summary>
        /// Null and empty names both raise ArgumentNullException. A name equal to
        /// Task.DemultiplexingSourceInstanceName is refused with InvalidOperationException, so that
        /// name never reaches either core method.
        /// </summary>
        private void VerifyIsLegalOutputTableName(string outputTableName)
        {
            if (string.IsNullOrEmpty(outputTableName))
            {
                throw new ArgumentNullException(nameof(outputTableName));
            }

            if (outputTableName == Task.DemultiplexingSourceInstanceName)
            {
                throw new InvalidOperationException(
                    $"OutputTableName cannot be {Task.DemultiplexingSourceInstanceName}");
            }
        }

    }
}
