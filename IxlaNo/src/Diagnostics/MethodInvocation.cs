/*
 * Pairs a method name with its parameter list, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace IxlaNo.Diagnostics
{
  public class MethodInvocation
  {
    public MethodInvocation()
    {
      Parameters = new List<MethodParameter>();
    }

    public string MethodName { get; set; }
    public List<MethodParameter> Parameters { get; set; }
  }
}
