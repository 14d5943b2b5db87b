/*
 * Marks a task that carries its message as a settable text property.
 */
namespace IxlaNo.Tasks
{
    public interface IHL7MessageTask
    {
        string MessageText { get; set; }
    }
}
