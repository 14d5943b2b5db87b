/*
 * Objects that report their validation errors by writing them to a sink.
 */
namespace IxlaNo.Validation
{
    public interface IValidatable
    {
        void Validate(IValidationSink sink);
    }
}
