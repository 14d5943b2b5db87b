/*
 * Represents a method call step in a member chain. The call's real arguments are not kept, so
 * every parameter gets null if it can hold null, or the type's default value otherwise. This
 * applies both in the printed text and in the rebuilt call expression.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
	internal class ParsedMethod : ParsedMember, IParsedNode
	{
		public ParsedMethod( MethodInfo method, Type castType, IParsedNode child )
			: base( castType, child )
		{
			if ( method == null )
				throw new ArgumentNullException( "method" );

			Method = method;
		}

		public MethodInfo Method { get; private set; }

		protected override string MemberToString()
		{
			ParameterInfo[] parameters = Method.GetParameters();
			if ( parameters.Length == 0 )
				return string.Format( "{0}()", Method.Name );

			// For example, F(string s, int n) prints as "F( null, default( Int32 ) )".
			var defaultConstantStrings = parameters.Select( parameter => IsNullable( parameter.ParameterType ) ? "null" : string.Format( "default( {0} )", parameter.ParameterType.Name ) );
			string arguments = string.Join( ", ", defaultConstantStrings );
			return string.Format( "{0}( {1} )", Method.Name, arguments );
		}

		protected override Type GetMemberReturnType()
		{
			return Method.ReturnType;
		}

		protected override Expression MemberToExpression( Expression ancestorExpression )
		{
			// Activator.CreateInstance on a value type gives its zero value, so an int parameter
			// receives the constant 0.
			var arguments = Method.GetParameters().Select( parameter => IsNullable( parameter.ParameterType ) ? Expression.Constant( null, parameter.ParameterType ) : Expression.Constant( Activator.CreateInstance( parameter.ParameterType ) ) );
			return Expression.Call( ancestorExpression, Method, arguments.ToArray() );
		}

		protected override ColumnAttribute GetMemberColumnAttribute()
		{
			return Method.GetCustomAttribute<ColumnAttribute>();
		}

		protected override string GetMemberDescription()
		{
			return string.Format( "method {0}.{1}()", Method.DeclaringType.Name, Method.Name );
		}

		/// <summary>
		/// Returns true for reference types and for Nullable&lt;T&gt;; returns false for any other
		/// value type.
		/// </summary>
		private static bool IsNullable( Type type )
		{
			if ( !type.IsValueType )
				return true;

			if ( Nullable.GetUnderlyingType( type ) != null )
				return true;

			return false;
		}
	}
}
