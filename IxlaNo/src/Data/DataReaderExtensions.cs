using System;
using System.Data;

namespace IxlaNo.Data
{
  /// <summary>
  /// Reads a column of the current row by name. The nullable forms and ReadString give null for a
  /// database NULL.
  /// </summary>
  public static class DataReaderExtensions
  {
    public static int ReadInt(this IDataReader reader, string column)
    {
      return reader.GetInt32(reader.GetOrdinal(column));
    }

    public static string ReadString(this IDataReader reader, string column)
    {
      var ordinal = reader.GetOrdinal(column);
      return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    /// <summary>
    /// The column holds the enum's numeric value.
    /// </summary>
    public static TEnum ReadEnum<TEnum>(this IDataReader reader, string column)
    {
      return (TEnum)Enum.ToObject(typeof(TEnum), reader.GetValue(reader.GetOrdinal(column)));
    }

    public static bool ReadBoolean(this IDataReader reader, string column)
    {
      return reader.GetBoolean(reader.GetOrdinal(column));
    }

    /// <summary>
    /// The stored value is taken to be UTC already; only its kind is set.
    /// </summary>
    public static DateTime ReadDateTimeAsUtc(this IDataReader reader, string column)
    {
      return DateTime.SpecifyKind(reader.GetDateTime(reader.GetOrdinal(column)), DateTimeKind.Utc);
    }

    public static int? ReadNullableInt(this IDataReader reader, string column)
    {
      return ReadNullable<int>(reader, column);
    }

    public static long? ReadNullableLong(this IDataReader reader, string column)
    {
      return ReadNullable<long>(reader, column);
    }

    public static Guid? ReadNullableGuid(this IDataReader reader, string column)
    {
      return ReadNullable<Guid>(reader, column);
    }

    public static DateTimeOffset? ReadNullableDateTimeOffset(this IDataReader reader, string column)
    {
      return ReadNullable<DateTimeOffset>(reader, column);
    }

    private static T? ReadNullable<T>(IDataReader reader, string column) where T : struct
    {
      var ordinal = reader.GetOrdinal(column);
      return reader.IsDBNull(ordinal) ? (T?)null : (T)reader.GetValue(ordinal);
    }
  }
}
