/*
 * Thrown by WmiExecutor.GetManagementObjectProperty when reading the requested property from a
 * matched WMI object fails, with the original error as the inner exception; it can be serialized.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaNo.Wmi
{
  [Serializable]
  public sealed class ManagementObjectPropertyNotFoundException : Exception
  {
    public ManagementObjectPropertyNotFoundException()
    {
    }

    public ManagementObjectPropertyNotFoundException(string message) : base(message)
    {
    }

    public ManagementObjectPropertyNotFoundException(string message, Exception innerException) : base(message, innerException)
    {
    }

    private ManagementObjectPropertyNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
    }
  }
}
