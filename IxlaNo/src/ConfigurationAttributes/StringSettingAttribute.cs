/*
 * Describes a string setting on a property, reporting its length limits through GetMin and GetMax
 * and its Pattern and PatternErrorMessage through the pattern hooks of SettingAttribute.
 */
using System;

namespace IxlaNo.ConfigurationAttributes
{
  [AttributeUsage(AttributeTargets.Property)]
  public class StringSettingAttribute : SettingAttribute
  {
    public StringSettingAttribute(int order, string label)
      : this(order, label, false)
    {
    }

    /// <summary>
    /// Both constructors end here, so length limits always start as 0 and int.MaxValue until
    /// MinLength or MaxLength is set as a named property.
    /// </summary>
    public StringSettingAttribute(int order, string label, bool required)
      : base(order, label, required)
    {
      MinLength = 0;
      MaxLength = int.MaxValue;
    }

    public int MinLength { get; set; }
    public int MaxLength { get; set; }
    public string Pattern { get; set; }
    public string PatternErrorMessage { get; set; }
    public string Default { get; set; }

    public override SettingDataType GetDataType()
    {
      return SettingDataType.String;
    }

    public override object GetDefault()
    {
      return Default;
    }

    public override double GetMin() { return MinLength; }
    public override double GetMax() { return MaxLength; }
    public override string GetPattern() { return Pattern; }
    public override string GetPatternErrorMessage() { return PatternErrorMessage; }
  }
}
