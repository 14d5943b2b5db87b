/*
 * Describes an integer-valued setting on a property, adding a Min/Max range and an optional
 * default to the order, label and required flag kept by SettingAttribute. GetMin and GetMax report
 * the range to callers as doubles.
 */
using System;

namespace IxlaNo.ConfigurationAttributes
{
  [AttributeUsage(AttributeTargets.Property)]
  public class IntegerSettingAttribute : SettingAttribute
  {
    public IntegerSettingAttribute(int order, string label)
      : this(order, label, false)
    {
    }

    /// <summary>
    /// Without explicit bounds the range spans the whole int type, from int.MinValue to
    /// int.MaxValue.
    /// </summary>
    public IntegerSettingAttribute(int order, string label, bool required)
      : this(order, label, required, int.MinValue, int.MaxValue)
    {
    }

    /// <summary>
    /// Leaves Default null, so GetDefault returns null.
    /// </summary>
    public IntegerSettingAttribute(int order, string label, bool required, int min, int max)
      : base(order, label, required)
    {
      Min = min;
      Max = max;
    }

    public IntegerSettingAttribute(int order, string label, bool required, int min, int max, int defaultValue)
      : base(order, label, required)
    {
      Min = min;
      Max = max;
      Default = defaultValue;
    }

    public int Min { get; set; }
    public int Max { get; set; }
    public int? Default { get; set; }

    public override SettingDataType GetDataType()
    {
      return SettingDataType.Integer;
    }

    public override object GetDefault()
    {
      return Default;
    }

    public override double GetMin() { return Min; }
    public override double GetMax() { return Max; }
  }
}
