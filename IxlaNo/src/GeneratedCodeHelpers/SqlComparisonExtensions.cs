using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;

namespace IxlaNo.GeneratedCodeHelpers
{
    /// <summary>
    /// Provides SQL Server-like data comparison methods.
    /// </summary>
    public static class SqlComparisonExtensions
    {
        /// <summary>
        /// Returns the hash code for a string the same as SQL Server 2008 for a case-insensitive comparison
        /// </summary>
        public static int GetSqlHashCode(this string item)
        {
            if (item == null) return 0;

            return StringComparer.OrdinalIgnoreCase.GetHashCode(item);
        }

        /// <summary>
        /// Returns the hash code for a byte[] the same as SQL Server 2008
        /// </summary>
        public static int GetSqlHashCode(this byte[] item)
        {
            if (item == null) return 0;

            return StructuralComparisons.StructuralEqualityComparer.GetHashCode(item);
        }

        /// <summary>
        /// Returns the hash code for a DateTime the same as SQL Server 2008
        /// </summary>        
        public static int GetSqlHashCode(this DateTime item)
        {
            // Dates outside the SqlDateTime range (before 1753) are hashed as they are, as
            // SqlEquals compares them.
            if (!IsValidSqlDateTime(item)) return item.GetHashCode();
            return new SqlDateTime(item).GetHashCode();
        }

        /// <summary>
        /// Returns the hash code for a nullable DateTime the same as SQL Server 2008
        /// </summary>
        public static int GetSqlHashCode(this DateTime? item)
        {
            if (item.HasValue) return GetSqlHashCode(item.Value);
            return GetSqlDateTime(item).GetHashCode();
        }
        
        /// <summary>
        /// Returns the hash code for a DateTimeOffset the same as SQL Server 2008
        /// </summary>        
        public static int GetSqlHashCode(this DateTimeOffset item)
        {
            return WithMillisecondPrecision(item).GetHashCode();
        }

        /// <summary>
        /// Returns the hash code for a nullable DateTimeOffset the same as SQL Server 2008
        /// </summary>
        public static int GetSqlHashCode(this DateTimeOffset? item)
        {
            if (!item.HasValue) return 0;
           
            return WithMillisecondPrecision(item.Value).GetHashCode();
        }

        /// <summary>
        /// Returns the hash code of an item.
        /// </summary>
        public static int GetSqlHashCode<T>(this T t)
        {
            if (t is byte[]) return GetSqlHashCode(t as byte[]);
            return t.GetHashCode();
        }

        /// <summary>
        /// Compares the string to another string case-insensitive consistent with 
        /// SQL Server 2008 (using the SQL StringComparer)
        /// </summary>
        public static int SqlCompareTo(this string one, string two)
        {
            return StringComparer.OrdinalIgnoreCase.Compare(one, two);
        }


        /// <summary>
        /// Compares the DateTime to another DateTime consistent with SQL Server 2008
        /// (using the needed SqlDateTime.CompareTo method)
        /// </summary>
        public static int SqlCompareTo(this DateTime one, DateTime two)
        {
            // Dates outside the SqlDateTime range (before 1753) are compared as they are, as in
            // SqlEquals.
            if (!IsValidSqlDateTime(one) || !IsValidSqlDateTime(two)) return one.CompareTo(two);
            return new SqlDateTime(one).CompareTo(new SqlDateTime(two));
        }

        /// <summary>
        /// Compares the nullable DateTime to another nullable DateTime consistent with SQL Server 2008
        /// (using the needed SqlDateTime.CompareTo method)
        /// </summary>
        public static int SqlCompareTo(this DateTime? one, DateTime? two)
        {
            // Two dates compare as SqlCompareTo(DateTime, DateTime); null sorts first, as
            // SqlDateTime.Null does.
            if (one.HasValue && two.HasValue) return SqlCompareTo(one.Value, two.Value);
            return one.HasValue.CompareTo(two.HasValue);
        }

        /// <summary>
        /// Compares the generic item of IComparable to another item consistent with SQL Server
        /// </summary>
        public static int SqlCompareTo<T>(this T one, T two)
            where T : IComparable
        {
            return Comparer<T>.Default.Compare(one, two);
        }

        /// <summary>
        /// Compares the nullable and generic item of IComparable to another item consistent with SQL Server
        /// </summary>
        public static int SqlCompareTo<T>(this T? one, T? two)
            where T : struct, IComparable
        {
            return Comparer<T?>.Default.Compare(one, two);
        }

        /// <summary>
        /// Compares the string to another string case-insensitive consistent with 
        /// SQL Server 2008 (using the SQL StringComparer)
        /// </summary>
        public static bool SqlEquals(this string one, string two)
        {
            return StringComparer.OrdinalIgnoreCase.Equals(one, two);
        }

        /// <summary>
        /// Compares the DateTime to another DateTime consistent with SQL Server 2008
        /// (using the needed SqlDateTime.Equals method)
        /// </summary>
        public static bool SqlEquals(this DateTime one, DateTime two)
        {
            if (IsValidSqlDateTime(one) && IsValidSqlDateTime(two))
            {
                var sqlOne = new SqlDateTime(one);
                var sqlTwo = new SqlDateTime(two);
                return SqlDateTime.Equals(sqlOne, sqlTwo).IsTrue;
            }
            else
            {
                return one == two;
            }
        }

        /// <summary>
        /// Compares the DateTimeOffset to another DateTimeOffset consistent with SQL Server 2008.
        /// Both values are rounded to the nearest millisecond before they are compared.
        /// </summary>
        public static bool SqlEquals(this DateTimeOffset one, DateTimeOffset two)
        {
            return DateTimeOffset.Equals(one.WithMillisecondPrecision(), two.WithMillisecondPrecision());
        }

        /// <summary>
        /// Compares the nullable DateTime to another nullable DateTime consistent with SQL Server 2008
        /// (using the needed SqlDateTime.Equals method)
        /// </summary>        
        public static bool SqlEquals(this DateTime? one, DateTime? two)
        {
            if (!one.HasValue || !two.HasValue)
            {
                return one == two;
            }
            else if (IsValidSqlDateTime(one.Value) && IsValidSqlDateTime(two.Value))
            {
                var sqlOne = GetSqlDateTime(one);
                var sqlTwo = GetSqlDateTime(two);
                return SqlDateTime.Equals(sqlOne, sqlTwo).IsTrue;
            }
            else
            {
                return one == two;
            }
        }

        /// <summary>
        /// Compares the nullable DateTimeOffset to another nullable DateTimeOffset consistent with SQL Server 2008
        /// </summary>        
        public static bool SqlEquals(this DateTimeOffset? one, DateTimeOffset? two)
        {
            if (!one.HasValue || !two.HasValue)
            {
                return one == two;
            }
            else
            {
                return SqlEquals(one.Value, two.Value);
            }
        }

        /// <summary>
        /// Compares the generic item to another item consistent with SQL Server
        /// </summary>
        public static bool SqlEquals<T>(this T one, T two)
        {
            // varbinary compares by content.
            if (one is byte[]) return StructuralComparisons.StructuralEqualityComparer.Equals(one, two);
            return EqualityComparer<T>.Default.Equals(one, two);
        }

        /// <summary>
        /// Compares the nullable generic struct item to another item consistent with SQL Server
        /// </summary>
        public static bool SqlEquals<T>(this T? one, T? two)
            where T: struct
        {
            return EqualityComparer<T?>.Default.Equals(one, two);
        }

        private static SqlDateTime GetSqlDateTime(DateTime? dateTime)
        {
            if (!dateTime.HasValue) return SqlDateTime.Null;
            return new SqlDateTime(dateTime.Value);
        }

        // Rounds to the nearest millisecond
        private static DateTimeOffset WithMillisecondPrecision(this DateTimeOffset dateTimeOffset)
        {
            var result = dateTimeOffset.AddTicks(5000);
            return result.AddTicks(-(result.Ticks % 10000));
        }

        private static DateTime _minSqlDateTime = SqlDateTime.MinValue.Value;
        private static DateTime _maxSqlDateTime = SqlDateTime.MaxValue.Value;

        private static bool IsValidSqlDateTime(DateTime dateTime)
        {
            return dateTime >= _minSqlDateTime && dateTime < _maxSqlDateTime;
        }
    }
}
