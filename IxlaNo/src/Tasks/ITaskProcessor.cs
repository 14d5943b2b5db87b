/*
 * Handles one task of type TTask for each ProcessTask call.
 */
namespace IxlaNo.Tasks
{
    public interface ITaskProcessor<TTask>
    {
        void ProcessTask(TTask task);
    }
}
