/*
 * Represents a property step in a member chain: it prints the property name, reads the property
 * from the ancestor expression, and takes its column mapping from the property's ColumnAttribute.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
	internal class ParsedProperty : ParsedMember, IParsedNode
	{
		public ParsedProperty( PropertyInfo property, Type castType, IParsedNode child )
			: base( castType, child )
		{
			if ( property == null )
				throw new ArgumentNullException( "property" );

			Property = property;
		}

		public PropertyInfo Property { get; private set; }

		protected override string MemberToString()
		{
			return Property.Name;
		}

		/// <summary>
		/// The declared property type decides which table a relationship join targets.
		/// </summary>
		protected override Type GetMemberReturnType()
		{
			return Property.PropertyType;
		}

		protected override Expression MemberToExpression( Expression ancestorExpression )
		{
			return Expression.MakeMemberAccess( ancestorExpression, Property );
		}

		protected override ColumnAttribute GetMemberColumnAttribute()
		{
			return Property.GetCustomAttribute<ColumnAttribute>();
		}

		protected override string GetMemberDescription()
		{
			return string.Format( "property {0}.{1}", Property.DeclaringType.Name, Property.Name );
		}
	}
}
