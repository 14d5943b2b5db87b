/*
 * Holds a lambda parameter's name and type after checking them, and turns them back into a new
 * ParameterExpression each time ToExpression is called.
 */
using System;
using System.Linq.Expressions;

namespace IxlaNo.Data
{
	public class ParameterDescription
	{
		public ParameterDescription( ParameterExpression expression )
			: this( expression.Name, expression.Type )
		{ }

		public ParameterDescription( string name, Type type )
		{
			// An empty name is rejected the same way as a null one.
			if ( string.IsNullOrEmpty( name ) )
				throw new ArgumentNullException( "name" );
			if ( type == null )
				throw new ArgumentNullException( "type" );

			Name = name;
			Type = type;
		}

		public string Name { get; private set; }
		public Type Type { get; private set; }

		public ParameterExpression ToExpression()
		{
			return Expression.Parameter( Type, Name );
		}
	}
}
