/*
 * Reflection helpers that find the TableAttribute describing a type's table, looking at the type
 * itself first and then at its IEnumerable item type, plus helpers to move between a type and
 * IEnumerable of it.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
    internal static class TypeExtensions
    {
        public static string GetIDColumnName(this Type type)
        {
            return GetTableAttribute(type).IDColumnName;
        }

        /// <summary>
        /// Returns T when the type is IEnumerable&lt;T&gt; itself, else T from the first
        /// IEnumerable&lt;T&gt; interface GetInterfaces returns, else null; string gives char.
        /// </summary>
        public static Type GetIEnumerableItemType(this Type type)
        {
            if (type.IsIEnumerable())
            {
                return type.GetGenericArguments()[0];
            }

            foreach (Type interfaceType in type.GetInterfaces())
            {
                if (interfaceType.IsIEnumerable())
                {
                    return interfaceType.GetGenericArguments()[0];
                }
            }

            return null;
        }

        public static bool IsIEnumerable(this Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>);
        }

        public static Type ToIEnumerable(this Type itemType)
        {
            return typeof(IEnumerable<>).MakeGenericType(itemType);
        }

        public static TableAttribute GetTableAttribute(this Type type)
        {
            // The type's own attribute wins; a collection type falls back to its item type's
            // attribute.
            TableAttribute tableAttribute = type.GetCustomAttribute<TableAttribute>();
            if (tableAttribute == null)
            {
                var itemType = type.GetIEnumerableItemType();
                if (itemType != null)
                {
                    tableAttribute = itemType.GetCustomAttribute<TableAttribute>();
                }
            }

            // An attribute with an empty table name counts as missing.
            if (tableAttribute == null || string.IsNullOrEmpty(tableAttribute.TableName))
            {
                throw new ExpressionToColumnsException("The type {0} does not have an associated table", type.Name);
            }

            return tableAttribute;
        }
    }
}
