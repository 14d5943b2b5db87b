/*
 * Property marker selecting XmlMappedSqlColumn and the xml SQL type.
 */
using System;

namespace IxlaNo.Tasks.Server
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SqlXmlAttribute : Attribute
    {
        public SqlXmlAttribute()
        {
        }
    }
}
