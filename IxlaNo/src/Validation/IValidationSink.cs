/*
 * Collects validation error messages passed in as plain strings.
 */
namespace IxlaNo.Validation
{
    public interface IValidationSink
    {
        void LogError(string message);
    }
}
