/*
 * Holds the output names registered for each task type, with calls to register, unregister and
 * list them.
 */
#region
using System;
#endregion

namespace IxlaNo.Tasks.Server
{
    public interface IDemultiplexingOutputStore
    {
        void RegisterOutput(Type taskType, string outputName);
        void UnregisterOutput(Type taskType, string outputName);
        string[] GetOutputs(Type taskType);
    }
}
