/*
 * Base for the property and method steps of a parsed member chain. Each step holds an optional
 * CastType and an optional Child, which is the next step. Subclasses supply the member's text,
 * return type, expression, ColumnAttribute and description. The base class threads these through
 * the chain. Text and expressions are built from the parameter outward, with each step passing its
 * result to Child. For the column mapping, every member before the last turns into a join to the
 * table of its return type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace IxlaNo.Data
{
	internal abstract class ParsedMember
	{
		#region Protected
		protected abstract string MemberToString();
		protected abstract Type GetMemberReturnType();
		protected abstract Expression MemberToExpression( Expression ancestorExpression );
		protected abstract ColumnAttribute GetMemberColumnAttribute();
		protected abstract string GetMemberDescription();
		#endregion

		#region Exported
		public ParsedMember( Type castType, IParsedNode child )
		{
			CastType = castType;
			Child = child;
		}

		public Type CastType { get; private set; }
		public IParsedNode Child { get; private set; }

		public string ToString( string ancestorString )
		{
			// For example, ancestor "x" and member "A" give "x.A", which is then handed to Child.
			string s = string.Format( "{0}.{1}", ancestorString, MemberToString() );
			if ( Child == null )
			{
				// An enumerable cast at the end of the chain is written as a trailing
				// AsEnumerable() call, the form the string parser reads back as that cast.
				if ( CastType != null && CastType.IsIEnumerable() )
					return string.Format( "{0}.{1}()", s, @"AsEnumerable" );

				return s;
			}
			return Child.ToString( s );
		}

		/// <summary>
		/// Precedence runs from the child's type, to the cast, to the member's declared return
		/// type.
		/// </summary>
		public Type GetExpressionType()
		{
			if ( Child != null )
				return Child.GetExpressionType();

			if ( CastType != null )
				return CastType;

			return GetMemberReturnType();
		}

		/// <summary>
		/// The member is applied first, then the cast, and the child is built on top of the cast
		/// result.
		/// </summary>
		public Expression ToExpression( Expression ancestorExpression )
		{
			Expression memberExpression = MemberToExpression( ancestorExpression );
			Expression memberExpressionWithCast = ApplyCastType( memberExpression );
			if ( Child == null )
				return memberExpressionWithCast;

			return Child.ToExpression( memberExpressionWithCast );
		}

		/// <summary>
		/// The last member maps to a column on the current table or join. An earlier member becomes
		/// a join, and the child resolves against that join.
		/// </summary>
		public List<ColumnDescription> ToColumns( Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin )
		{
			var columnAttribute = GetMemberColumnAttributeThrowIfMissing();
			if ( Child == null )
			{
				ColumnDescription columnDescription = GetMemberColumn( columnAttribute, tableOrJoin );
				return new List<ColumnDescription>() { columnDescription };
			}

			var join = CreateRelationshipJoin( columnAttribute, tableOrJoin );
			return Child.ToColumns( parameterTableOrJoins, join );
		}

		/// <summary>
		/// Here every member becomes a join, including the last one, so each member in the chain
		/// needs a ReferencedColumnName.
		/// </summary>
		public ITableOrJoinDescription ToTableOrJoin(Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin )
		{
			var columnAttribute = GetMemberColumnAttributeThrowIfMissing();
			JoinDescription join = CreateRelationshipJoin( columnAttribute, tableOrJoin );
			if ( Child == null )
				return join;

			return Child.ToTableOrJoin( parameterTableOrJoins, join );
		}
		#endregion

		#region For internal use
		private ColumnAttribute GetMemberColumnAttributeThrowIfMissing()
		{
			ColumnAttribute columnAttribute = GetMemberColumnAttribute();
			// A missing attribute and an empty ColumnName both count as having no column.
			if ( columnAttribute == null || string.IsNullOrEmpty( columnAttribute.ColumnName ) )
				throw new ExpressionToColumnsException( "The {0} does not have an associated column", GetMemberDescription() );

			return columnAttribute;
		}

		/// <summary>
		/// Joins from the member's column, found through GetMemberColumn, to the table of the
		/// member's declared return type, using ReferencedColumnName. The table is read from the
		/// return type, not from CastType.
		/// </summary>
		private JoinDescription CreateRelationshipJoin( ColumnAttribute memberColumnAttribute, ITableOrJoinDescription existingTableOrJoin )
		{
			string referencedColumnName = memberColumnAttribute.ReferencedColumnName;
			if ( string.IsNullOrEmpty( referencedColumnName ) )
				throw new ExpressionToColumnsException( "The {0} does not have an associated referenced column", GetMemberDescription() );

			ColumnDescription existingColumn = GetMemberColumn( memberColumnAttribute, existingTableOrJoin );

			TableAttribute memberTableAttribute = GetMemberReturnType().GetTableAttribute();
			return new JoinDescription( existingColumn.TableOrJoin, existingColumn.ColumnName, memberTableAttribute.TableName, memberTableAttribute.IDColumnName, referencedColumnName );
		}

		private ColumnDescription GetMemberColumn( ColumnAttribute memberColumnAttribute, ITableOrJoinDescription existingTableOrJoin )
		{
			// Without a relationship table, the column lies directly on the existing table or
			// join.
			if ( string.IsNullOrEmpty( memberColumnAttribute.RelationshipTableName ) )
				return new ColumnDescription( memberColumnAttribute.ColumnName, existingTableOrJoin, true );

			// With a relationship table, a join into RelationshipTableName is built from
			// ColumnName and RelationshipSourceColumnName. The resulting column is
			// RelationshipTargetColumnName on that join.
			var firstJoin = new JoinDescription( existingTableOrJoin, memberColumnAttribute.ColumnName, memberColumnAttribute.RelationshipTableName, memberColumnAttribute.RelationshipIDColumnName, memberColumnAttribute.RelationshipSourceColumnName );
			return new ColumnDescription( memberColumnAttribute.RelationshipTargetColumnName, firstJoin, true );
		}

		private Expression ApplyCastType( Expression expression )
		{
			if ( CastType == null )
				return expression;

			// An enumerable cast becomes a call to Enumerable.AsEnumerable with CastType's first
			// generic argument; for example, IEnumerable<int> gives AsEnumerable<int>. Any other
			// cast becomes Convert.
			if ( CastType.IsIEnumerable() )
				return Expression.Call( typeof( Enumerable ).GetMethod( "AsEnumerable" ).MakeGenericMethod( CastType.GetGenericArguments()[0] ), expression );

			return Expression.Convert( expression, CastType );

		}
		#endregion
	}
}
