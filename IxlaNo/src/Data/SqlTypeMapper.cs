/*
 * Translates between CLR types and SqlDbType values for SQL Server parameters and columns, and
 * names the table types used for Structured list parameters. The static constructor fills four
 * dictionaries once. The CLR-to-SQL lookups first strip Nullable<T> through GetContainedType.
 * GetClrType goes the other way and may wrap its result in Nullable<T>.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Xml;

namespace IxlaNo.Data
{
    public static class SqlTypeMapper
    {
        private static readonly Dictionary<Type, SqlDbType> _sqlMap;
        /// <summary>
        /// A narrower map for GetSqlTypeWithLength, holding only the string and binary types whose
        /// SQL types take a length.
        /// </summary>
        private static readonly Dictionary<Type, SqlDbType> _sqlMapWithLength;
        /// <summary>
        /// Maps SqlDbType to a CLR type for GetClrType. It is not the inverse of _sqlMap: DateTime
        /// and NVarChar map to SqlDateTime and SqlString, and several SQL types have no entry.
        /// </summary>
        private static readonly Dictionary<SqlDbType, Type> _typeMap;
        private static readonly Dictionary<Type, string> _tableTypeMap;

        static SqlTypeMapper()
        {
            _sqlMap = InitSqlMap();
            _sqlMapWithLength = InitSqlMapWithLength();
            _typeMap = InitTypeMap();
            // Table type names keyed by list element type. SqlDatabaseContext looks these up for
            // DataTable parameters whose ExtendedProperties carry a "Type" entry.
            _tableTypeMap = new Dictionary<Type, string>
            {
                [typeof(int)] = "ListOfInt",
                [typeof(long)] = "ListOfLong",
                [typeof(Guid)] = "ListOfGuid",
                [typeof(string)] = "ListOfString",
                [typeof(byte[])] = "ListOfBytes",
            };
        }

        /// <summary>
        /// For example, a nullable Int gives int?, while a nullable DateTime stays SqlDateTime
        /// because SqlDateTime implements INullable. An SqlDbType absent from _typeMap, such as
        /// Xml, throws KeyNotFoundException from the indexer.
        /// </summary>
        public static Type GetClrType(SqlType sqlType)
        {
            Type type = _typeMap[sqlType.SqlDbType];
            if (type.IsValueType && !typeof(INullable).IsAssignableFrom(type) && sqlType.IsNullable)
                type = typeof(Nullable<>).MakeGenericType(type);
            return type;
        }

        /// <summary>
        /// Unwraps Nullable first, so int? maps to Int. A type with no entry, such as float, throws
        /// InvalidOperationException naming the unwrapped type.
        /// </summary>
        public static SqlDbType GetSqlType(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            Type containedType = GetContainedType(type);
            if (!_sqlMap.ContainsKey(containedType))
                throw new InvalidOperationException(containedType + " not mapped to SqlType");
            return _sqlMap[containedType];
        }

        /// <summary>
        /// Only string, SqlString, byte[] and SqlBytes are mapped here, to NVarChar or VarBinary;
        /// any other type throws.
        /// </summary>
        public static SqlDbType GetSqlTypeWithLength(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            Type containedType = GetContainedType(type);
            if (!_sqlMapWithLength.ContainsKey(containedType))
                throw new InvalidOperationException(containedType + " not mapped to SqlType With Length");

            return _sqlMapWithLength[containedType];
        }

        /// <summary>
        /// Returns T for Nullable&lt;T&gt; and any other type unchanged, so the lookups treat int
        /// and int? alike.
        /// </summary>
        public static Type GetContainedType(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                return Nullable.GetUnderlyingType(type);
            return type;
        }
        
        private static Dictionary<Type, SqlDbType> InitSqlMapWithLength()
        {
            return new Dictionary<Type, SqlDbType>
            {
                {typeof (string), SqlDbType.NVarChar},
                {typeof (SqlString), SqlDbType.NVarChar},
                {typeof (byte[]), SqlDbType.VarBinary},
                {typeof (SqlBytes), SqlDbType.VarBinary},
            };
        }

        /// <summary>
        /// XmlTextReader and XmlReader are both listed because the dictionary matches the exact
        /// type, not a base type.
        /// </summary>
        private static Dictionary<Type, SqlDbType> InitSqlMap()
        {
            return new Dictionary<Type, SqlDbType>
            {
                {typeof (byte), SqlDbType.TinyInt},
                {typeof (short), SqlDbType.SmallInt},
                {typeof (int), SqlDbType.Int},
                {typeof (long), SqlDbType.BigInt},
                {typeof (Guid), SqlDbType.UniqueIdentifier},
                {typeof (DateTime), SqlDbType.DateTime},
                {typeof (DateTimeOffset), SqlDbType.DateTimeOffset},
                {typeof (bool), SqlDbType.Bit},
                {typeof (XmlTextReader), SqlDbType.Xml},
                {typeof (XmlReader), SqlDbType.Xml},
                {typeof (double), SqlDbType.Float},
                {typeof (Decimal), SqlDbType.Decimal},
                {typeof (byte[]), SqlDbType.VarBinary},
                {typeof (string), SqlDbType.NVarChar},
                {typeof (SqlByte), SqlDbType.TinyInt},
                {typeof (SqlInt16), SqlDbType.SmallInt},
                {typeof (SqlInt32), SqlDbType.Int},
                {typeof (SqlInt64), SqlDbType.BigInt},
                {typeof (SqlGuid), SqlDbType.UniqueIdentifier},
                {typeof (SqlDateTime), SqlDbType.DateTime},
                {typeof (SqlBoolean), SqlDbType.Bit},
                {typeof (SqlXml), SqlDbType.Xml},
                {typeof (SqlDecimal), SqlDbType.Decimal},
                {typeof (SqlString), SqlDbType.NVarChar},
                {typeof (DataTable), SqlDbType.Structured},
                //Don't map sqlchars or sqlbinary. The column sizes
                //are unknown, so mapping to sqlchars and sqlbinary
                //will default to using their maximum size (8000 
                //bytes), which is probably not what the user needs.
            };
        }

        private static Dictionary<SqlDbType, Type> InitTypeMap()
        {
            return new Dictionary<SqlDbType, Type>
            {
                {SqlDbType.TinyInt, typeof (byte)},
                {SqlDbType.SmallInt, typeof (short)},
                {SqlDbType.Int, typeof (int)},
                {SqlDbType.BigInt, typeof (long)},
                {SqlDbType.UniqueIdentifier, typeof (Guid)},
                {SqlDbType.DateTime, typeof (SqlDateTime)},
                {SqlDbType.Bit, typeof (bool)},
                {SqlDbType.Float, typeof (double)},
                {SqlDbType.Decimal, typeof (decimal)},
                {SqlDbType.VarBinary, typeof (byte[])},
                {SqlDbType.NVarChar, typeof (SqlString)},
            };
        }
        
        /// <summary>
        /// Returns null for element types outside the five mapped ones, since TryGetValue leaves
        /// the out value at its default.
        /// </summary>
        public static string GetTableType(Type type)
        {
            _tableTypeMap.TryGetValue(type, out var tableType);
            return tableType;
        }
    }
}
