/*
 * Class-only attribute holding a description string, given to the constructor and settable
 * afterward.
 */
using System;

namespace IxlaNo.ArgParser {
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ProgramDescriptionAttribute : Attribute {
    public ProgramDescriptionAttribute(string description) {
      this.Description = description;
    }

    public string Description { get; set; }
  }
}
