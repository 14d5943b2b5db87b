/*
 * Data types a setting can take; String is the zero default.
 */
namespace IxlaNo.ConfigurationAttributes
{
    public enum SettingDataType
    {
        String = 0,
        Integer = 1,
        Boolean = 2,
        Date = 3,
        Number = 4,
        StringList = 5
    }
}
