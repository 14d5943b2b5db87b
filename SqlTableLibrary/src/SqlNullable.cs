/*
 * Reads one named column from the current row of a SqlDataReader as a nullable .NET value,
 * returning null when the column holds a database NULL. Each helper resolves the column's ordinal
 * by name, tests it with IsDBNull and only then calls the typed getter, which would throw on NULL.
 */
using System;

using System.Data.SqlClient;

namespace SqlTableLibrary
{
    public static class SqlNullable
    {
        // -----------------------------------------
        // Sql Nullable Helper Functions
        // -----------------------------------------

        public static decimal? GetNullableDecimal(SqlDataReader rdr, string col)
        {
            // GetOrdinal throws IndexOutOfRangeException when no column has this name, so a
            // misspelled column fails rather than yielding null.
            if (rdr.IsDBNull(rdr.GetOrdinal(col)))
            {
                return null;
            }
            else
            {
                return rdr.GetDecimal(
                        rdr.GetOrdinal(col));
            }
        }
        public static string GetNullableString(SqlDataReader rdr, string col)
        {
            if (rdr.IsDBNull(rdr.GetOrdinal(col)))
            {
                return null;
            }
            else
            {
                return rdr.GetString(
                        rdr.GetOrdinal(col));
            }
        }
        public static DateTime? GetNullableDateTime(SqlDataReader rdr, string col)
        {
            if (rdr.IsDBNull(rdr.GetOrdinal(col)))
            {
                return null;
            }
            else
            {
                return rdr.GetDateTime(
                        rdr.GetOrdinal(col));
            }
        }
        public static int? GetNullableInt(SqlDataReader rdr, string col)
        {
            if (rdr.IsDBNull(rdr.GetOrdinal(col)))
            {
                return null;
            }
            else
            {
                // GetInt32 does not convert, so a bigint or smallint column throws
                // InvalidCastException instead of returning its value.
                return rdr.GetInt32(
                        rdr.GetOrdinal(col));
            }
        }
    }
}
