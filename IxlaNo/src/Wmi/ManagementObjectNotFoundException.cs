/*
 * Exception type for a WMI object lookup that finds nothing. It offers the standard constructors
 * plus a private serialization constructor so that it can be serialized.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaNo.Wmi
{
  [Serializable]
  public sealed class ManagementObjectNotFoundException : Exception
  {
    public ManagementObjectNotFoundException()
    {
    }

    public ManagementObjectNotFoundException(string message) : base(message)
    {
    }

    public ManagementObjectNotFoundException(string message, Exception innerException) : base(message, innerException)
    {
    }

    private ManagementObjectNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
