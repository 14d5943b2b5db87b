/*
 * Exception for failed produce calls, with its message built by string.Format from a format and
 * arguments; as an InvalidOperationException it is caught by handlers for that type.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
  [Serializable]
  public class ProduceException : System.InvalidOperationException
  {
    public ProduceException(string format, params object[] args)
      : base(string.Format(format, args))
    {
    }

    public ProduceException(Exception innerException, string format, params object[] args)
      : base(string.Format(format, args), innerException)
    {
    }

    protected ProduceException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
