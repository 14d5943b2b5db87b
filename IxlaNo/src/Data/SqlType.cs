/*
 * Parses SQL column type declarations such as nvarchar(50) into a SqlDbType, an optional length
 * and a nullability flag. Parse runs the regex, maps group 1 to the enum by name and group 3 to a
 * length. Create then picks the constructor according to whether a length was found.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace IxlaNo.Data
{
    public class SqlType
    {
        private int? _length;

        /// <summary>
        /// Group 1 is the type name inside optional brackets, and group 3 is the parenthesized
        /// word. The match is not anchored, so it takes the first such run in the string.
        /// </summary>
        private static readonly Regex _regex = new Regex(@"
				\[?
					(\w+)
				\]?
				( \( ( \w+ ) \) )?", 
            RegexOptions.IgnorePatternWhitespace | RegexOptions.Compiled);
        
        private const string TypePattern = @"
				\[?
					(\w+)
				\]?
				( \( ( \w+ ) \) )?";

        public SqlType(SqlDbType sqlDbType)
        {
            SqlDbType = sqlDbType;
        }

        public SqlType(SqlDbType sqlDbType, int length)
            : this(sqlDbType)
        {
            _length = length;
        }

        public SqlType(SqlDbType sqlDbType, bool isNullable)
            : this(sqlDbType)
        {
            IsNullable = isNullable;
        }

        public SqlType(SqlDbType sqlDbType, int length, bool isNullable)
            : this(sqlDbType, length)
        {
            IsNullable = isNullable;
        }

        private static SqlType Create(SqlDbType sqlDbType, Nullable<int> length, bool isNullable)
        {
            return length.HasValue
                ? new SqlType(sqlDbType, length.Value, isNullable)
                : new SqlType(sqlDbType, isNullable);
        }

        public static SqlType Parse(string typeDecl)
        {
            return Parse(typeDecl, false);
        }

        /// <summary>
        /// For example, "[nvarchar](max)" gives NVarChar with length int.MaxValue. "decimal(18,2)"
        /// still matches, but without a length, because the comma keeps group 3 from matching.
        /// </summary>
        public static SqlType Parse(string typeDecl, bool isNullable)
        {
            var match = _regex.Match(typeDecl);
            if (!match.Success)
                throw new InvalidOperationException($"type {typeDecl} not recognized");
            var sqlDbType = GetSqlDbType(GetTypeComponent(typeDecl, match));
            var length = GetLengthComponent(match);
            return Create(sqlDbType, length, isNullable);
        }

        /// <summary>
        /// Compares the text against each enum name ignoring case, so "NVARCHAR" finds NVarChar. A
        /// name with no matching enum member throws.
        /// </summary>
        private static SqlDbType GetSqlDbType(string type)
        {
            foreach (SqlDbType sqlDbType in Enum.GetValues(typeof(SqlDbType)))
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(sqlDbType.ToString(), type) == 0)
                    return sqlDbType;
            }
            throw new InvalidOperationException($"could not find SqlDbType for {type}");
        }

        private static Nullable<int> GetLengthComponent(Match match)
        {
            var lengthGroup = match.Groups[3];
            if (lengthGroup.Success)
            {
                // "max" in any case is treated as max length.
                if (string.Equals(lengthGroup.Value, "max", StringComparison.OrdinalIgnoreCase))
                    return int.MaxValue;
                // A length other than "max" that is not a number makes int.Parse throw a
                // FormatException.
                return int.Parse(lengthGroup.Value);
            }
            return null;
        }

        private static string GetTypeComponent(string typeDecl, Match match)
        {
            var typeGroup = match.Groups[1];
            if (!typeGroup.Success)
                throw new InvalidOperationException($"type component in {typeDecl} not recognized");
            return typeGroup.Value;
        }

        public SqlDbType SqlDbType { get; }
        /// <summary>
        /// Reads as 0 when no length was given; use HasLength to tell that apart from an explicit
        /// zero.
        /// </summary>
        public int Length => _length ?? 0;
        public bool IsNullable { get; }
        public bool HasLength => _length != null;

        /// <summary>
        /// True only when the length is int.MaxValue, which Parse produces from "max".
        /// </summary>
        public bool IsMaxLength
        {
            get
            {
                if (!HasLength)
                    return false;
                return _length == int.MaxValue;
            }
        }
    }
}
