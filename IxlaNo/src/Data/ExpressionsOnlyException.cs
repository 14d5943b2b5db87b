/*
 * A NotImplementedException with a fixed message; the protected constructor lets the runtime
 * rebuild it during deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
  [Serializable]
  public class ExpressionsOnlyException : NotImplementedException
  {
    public ExpressionsOnlyException()
      : base("This method should be used only in query filter or sort lambda expressions")
    {
    }

    protected ExpressionsOnlyException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
