/*
 * Abstract base for setting attributes: it stores order, label, required flag and description, and
 * exposes virtual hooks for range, pattern, allowed values and value conversion that subclasses
 * override as needed, while the base answers with neutral values such as 0 or null.
 */
using System;

namespace IxlaNo.ConfigurationAttributes
{
  public abstract class SettingAttribute : Attribute
  {
    public SettingAttribute(int order, string label, bool required)
    {
      this.Order = order;
      this.Label = label;
      this.Required = required;
    }

    public int Order { get; set; }
    public string Label { get; set; }
    public bool Required { get; set; }
    public string Description { get; set; }

    public bool Optional { get { return !Required; } }

    public abstract SettingDataType GetDataType();
    public virtual double GetMin() { return 0; }
    public virtual double GetMax() { return 0; }
    public virtual string GetPattern() { return null; }
    public virtual string GetPatternErrorMessage() { return null; }
    /// <summary>
    /// Both conversions are identity by default, passing the value through unchanged.
    /// </summary>
    public virtual object PropertyValueToSettingValue(object value) { return value; }
    public virtual object PropertyValueFromSettingValue(object value) { return value; }
    public virtual string[] GetPossibleValues() { return null; }

    public abstract object GetDefault();
  }
}
