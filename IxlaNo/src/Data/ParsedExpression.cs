/*
 * Models a one-parameter lambda as three parts: the parameter, the body parameter the body starts
 * from, and an optional chain of IParsedNode members. A null Body means the lambda just returns
 * that parameter, as in "x => x". The model is built either from a LINQ lambda, walking the member
 * chain from its end back to the parameter, or from a string through the nested ExpressionParser.
 * From this model the code can rebuild a LambdaExpression, print it back as a string, or map it to
 * column and table-or-join descriptions. For the mapping, it binds each lambda parameter name to a
 * table or join in a scope dictionary and passes the body parameter's entry down the node chain.
 * The string helpers turn the rebuilt lambda into Expression<Func<T,TResult>> or its
 * IEnumerable<TResult> form.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
	public partial class ParsedExpression
	{
		#region Exported

		public ParameterDescription Parameter { get; private set; }
		public ParameterDescription BodyParameter { get; private set; }
		public IParsedNode Body { get; private set; }

		public override string ToString()
		{
			// With no Body, the text is just the body parameter, giving "x => x".
			string body = Body == null ? BodyParameter.Name : Body.ToString( BodyParameter.Name );
			return string.Format( "{0} => {1}", Parameter.Name, body );
		}

		/// <summary>
		/// The type is that of the last node in the chain, or the body parameter's own type when
		/// the body is bare.
		/// </summary>
		public Type GetExpressionType()
		{
			if ( Body == null )
				return BodyParameter.Type;
			return Body.GetExpressionType();
		}

		/// <summary>
		/// Builds the body against the lambda's own ParameterExpression when BodyParameter names
		/// it, so the lambda compiles; any other BodyParameter gets a fresh ParameterExpression.
		/// </summary>
		public LambdaExpression ToExpression()
		{
			ParameterExpression parameterExpression = Parameter.ToExpression();
			ParameterExpression bodyParameterExpression = BodyParameter.Name == Parameter.Name ? parameterExpression : BodyParameter.ToExpression();
			// With no Body, the lambda returns the body parameter itself.
			Expression body = Body == null ? bodyParameterExpression : Body.ToExpression( bodyParameterExpression );
			return Expression.Lambda( body, new [] { parameterExpression } );
		}

		public List<ColumnDescription> ToColumns()
		{
			// The top-level call starts from an empty outer scope and binds Parameter to the table
			// read from its type's TableAttribute.
			return ToColumns( CreateParameterTableOrJoins(), CreateParameterTable() );
		}

		public List<ColumnDescription> ToColumns( Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin )
		{
			// A copy of the outer scope is made, with Parameter bound to tableOrJoin, so nested
			// lambdas can see enclosing parameters without changing the caller's dictionary. The
			// collection initializer uses Add, so an outer entry with the same name would throw
			// ArgumentException.
			Dictionary<string, ITableOrJoinDescription> bodyParameterTableOrJoins = CreateParameterTableOrJoins( parameterTableOrJoins, tableOrJoin );
			// The dictionary indexer throws KeyNotFoundException if BodyParameter is neither this
			// lambda's parameter nor an enclosing one.
			ITableOrJoinDescription bodyTableOrJoin = bodyParameterTableOrJoins[BodyParameter.Name];

			if ( Body != null )
				return Body.ToColumns( bodyParameterTableOrJoins, bodyTableOrJoin );

			// A bare parameter reached through a join stands for the join's ExistingColumnName on
			// ExistingTableOrJoin, the column the join was made from.
			var join = bodyTableOrJoin as JoinDescription;
			if ( join != null )
				return new List<ColumnDescription>(){ new ColumnDescription( join.ExistingColumnName, join.ExistingTableOrJoin, true ) };

			// Otherwise a bare parameter stands for the ID column named by its type, on its own
			// table.
			return new List<ColumnDescription>(){ new ColumnDescription( BodyParameter.Type.GetIDColumnName(), bodyTableOrJoin, true ) };
		}

		public ITableOrJoinDescription ToTableOrJoin()
		{
			return ToTableOrJoin( CreateParameterTableOrJoins(), CreateParameterTable() );
		}

		/// <summary>
		/// Uses the same scope seeding as ToColumns, but returns the table or join reached by the
		/// last member. A bare body returns the body parameter's own entry.
		/// </summary>
		public ITableOrJoinDescription ToTableOrJoin( Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin )
		{
			Dictionary<string, ITableOrJoinDescription> bodyParameterTableOrJoins = CreateParameterTableOrJoins( parameterTableOrJoins, tableOrJoin );
			ITableOrJoinDescription bodyTableOrJoin = bodyParameterTableOrJoins[BodyParameter.Name];

			if ( Body != null )
				return Body.ToTableOrJoin( bodyParameterTableOrJoins, bodyTableOrJoin );
			return bodyTableOrJoin;
		}
		#endregion

		#region For internal use

		/// <summary>
		/// Body may be null; only the two parameter descriptions are required.
		/// </summary>
		private ParsedExpression( ParameterDescription parameter, ParameterDescription bodyParameter, IParsedNode body )
		{
			if ( parameter == null )
				throw new ArgumentNullException( "parameter" );
			if ( bodyParameter == null )
				throw new ArgumentNullException( "bodyParameter" );

			Parameter = parameter;
			BodyParameter = bodyParameter;
			Body = body;
		}

		private TableDescription CreateParameterTable()
		{
			TableAttribute tableAttribute = Parameter.Type.GetTableAttribute();
			return new TableDescription( tableAttribute.TableName, tableAttribute.IDColumnName );
		}

		private Dictionary<string, ITableOrJoinDescription> CreateParameterTableOrJoins()
		{
			return new Dictionary<string, ITableOrJoinDescription>();
		}

		private Dictionary<string, ITableOrJoinDescription> CreateParameterTableOrJoins( Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin )
		{
			// Add semantics apply here, so a name clash with the outer scope throws instead of
			// shadowing it.
			return new Dictionary<string, ITableOrJoinDescription>( parameterTableOrJoins ){ { Parameter.Name, tableOrJoin } };
		}

		public static JoinDescription ToJoin( ITableOrJoinDescription tableOrJoin )
		{
			var join = tableOrJoin as JoinDescription;
			// A value that is null or not a JoinDescription throws ExpressionToColumnsException;
			// it is never returned as null.
			if ( !(tableOrJoin is JoinDescription) )
				throw new ExpressionToColumnsException( "The expression does not reference a column on a joined table" );
			return join;
		}

		#region Parse an Expression

		public static ParsedExpression Parse( Expression expression )
		{
			if ( expression == null )
				throw new ArgumentNullException( "expression" );

			var lambdaExpression = expression.Cast<LambdaExpression>( ExpressionType.Lambda );
			// Only lambdas with exactly one parameter are accepted; for example, "(a, b) => a"
			// throws with count 2.
			if ( lambdaExpression.Parameters.Count != 1 )
				throw new ExpressionParsingException( expression, "expected one parameter, got {0}", lambdaExpression.Parameters.Count );

			// Item1 is the parameter the member chain starts from. It may differ from the lambda's
			// own parameter when a nested lambda refers to an enclosing one.
			Tuple<ParameterDescription, IParsedNode> bodyParameterAndBody = ParseLambdaExpressionBody( lambdaExpression.Body );
			return new ParsedExpression( new ParameterDescription( lambdaExpression.Parameters[0] ), bodyParameterAndBody.Item1, bodyParameterAndBody.Item2 );
		}

		public static ParsedExpression Parse( Type parameterType, string expressionString )
		{
			var parser = new ExpressionParser(parameterType, expressionString);
			return parser.Parse();
		}

		#endregion

		#region Parse an expression string

		/// <summary>
		/// Both callbacks receive the same rebuilt lambda, converted to one of two typed forms.
		/// </summary>
		public static TApplyResult ApplyExpressionFromString<T, TResult, TApplyResult>( string expressionString, Func<Expression<Func<T,TResult>>, TApplyResult> fromExpression,
			Func<Expression<Func<T, IEnumerable<TResult>>>, TApplyResult> fromMultiExpression )
		{
			LambdaExpression expression = ExpressionFromString<T>( expressionString );

			// The enumerable form is tried first. A body that fits both forms, such as
			// List<string> when TResult is object, goes to fromMultiExpression through covariance.
			Expression<Func<T, IEnumerable<TResult>>> enumerableExpression = ToTyped<T, IEnumerable<TResult>>( expression );
			// bodyType is read only for the error message.
			Type bodyType = expression.Body.Type;
			if ( enumerableExpression != null )
				return fromMultiExpression( enumerableExpression );

			Expression<Func<T, TResult>> typedExpression = ToTyped<T, TResult>( expression );
			if ( typedExpression != null )
				return fromExpression( typedExpression );

			throw new ExpressionParsingException( expressionString, "its return type is {0} instead of {1} or IEnumerable<{1}> as expected", bodyType.Name, typeof( TResult ).Name );
		}

		public static Expression<Func<T, TResult>> ExpressionFromString<T, TResult>( string expressionString )
		{
			var expression = ExpressionFromString<T>( expressionString );
			var typedExpression = ToTyped<T, TResult>( expression );
			if ( typedExpression == null )
				throw new ExpressionParsingException( expressionString, "its return type is {0} instead of {1}", expression.Body.Type.Name, typeof(TResult).Name );

			return typedExpression;
		}

		/// <summary>
		/// An exact type match is cast directly. A body type that is assignable but different is
		/// wrapped in Expression.Convert; for example, an int body with T2 object becomes a boxing
		/// Convert. Any other type returns null. The casts hold because callers here build the
		/// lambda with a single parameter of type T1.
		/// </summary>
		private static Expression<Func<T1, T2>> ToTyped<T1, T2>( LambdaExpression expression )
		{
			Type expressionType = expression.Body.Type;
			Type type2 = typeof( T2 );
			if ( expressionType == type2 )
				return (Expression<Func<T1, T2>>)expression;

			if ( type2.IsAssignableFrom( expressionType ) )
				return (Expression<Func<T1, T2>>)Expression.Lambda( Expression.Convert( expression.Body, type2 ), expression.Parameters );

			return null;
		}

		private static LambdaExpression ExpressionFromString<T>( string expressionString )
		{
			// T becomes the parameter type of the string lambda, so its first symbol is typed as
			// T.
			var parsedExpression = Parse( typeof( T ), expressionString );
			return parsedExpression.ToExpression();
		}

		#endregion

		#region Parse a LambdaExpression

		/// <summary>
		/// This is a lazy iterator; each expression is parsed only when that item is enumerated.
		/// </summary>
		private static IEnumerable<ParsedExpression> Parse( IEnumerable<Expression> expressions )
		{
			foreach ( Expression expression in expressions )
				yield return Parse( expression );
		}

		/// <summary>
		/// Recognizes AnyOf, SelectAnyOf, TupleFrom, Enumerable.Select and Enumerable.AsEnumerable
		/// only as the outermost call of the body. In each case arguments[0] is the member chain
		/// the call applies to, and the call becomes the final child node of that chain.
		/// </summary>
		private static Tuple<ParameterDescription, IParsedNode> ParseLambdaExpressionBody( Expression lambdaExpressionBody )
		{
			ReadOnlyCollection<Expression> arguments;
			if ( lambdaExpressionBody.IsStaticMethodCall( typeof( LambdaExpressionsExtensions ), "AnyOf", out arguments ) )
			{
				// For AnyOf and SelectAnyOf, the nested lambdas come from the array passed as the
				// second argument.
				var parsedLambdaExpressions = Parse( arguments[1].GetNonEmptyNewArrayInitExpressions() );
				return ParseObjectAccess( arguments[0], new ParsedAnyOf( parsedLambdaExpressions ) );
			}

			if ( lambdaExpressionBody.IsStaticMethodCall( typeof( LambdaExpressionsExtensions ), "SelectAnyOf", out arguments ) )
			{
				var parsedLambdaExpressions = Parse( arguments[1].GetNonEmptyNewArrayInitExpressions() );
				return ParseObjectAccess( arguments[0], new ParsedSelectAnyOf( parsedLambdaExpressions ) );
			}

			if ( lambdaExpressionBody.IsStaticMethodCall( typeof( LambdaExpressionsExtensions ), "TupleFrom", out arguments ) )
			{
				// TupleFrom takes its lambdas as separate arguments after the source, so every
				// argument but the first is parsed.
				var parsedLambdaExpressions = Parse( arguments.Skip( 1 ) );
				return ParseObjectAccess( arguments[0], new ParsedTupleFrom( parsedLambdaExpressions ) );
			}

			if ( lambdaExpressionBody.IsStaticMethodCall( typeof( Enumerable ), "Select", out arguments ) )
			{
				ParsedExpression parsedSelectLambdaExpression = Parse( arguments[1] );
				return ParseObjectAccess( arguments[0], new ParsedSelect( parsedSelectLambdaExpression ) );
			}

			if ( lambdaExpressionBody.IsStaticMethodCall( typeof( Enumerable ), "AsEnumerable", out arguments ) )
			{
				Type enumerableItemType = arguments[0].Type.GetIEnumerableItemType();
				// AsEnumerable adds no node. It becomes a cast to IEnumerable of the item type on
				// the member it is applied to; for example, "x.A.AsEnumerable()" becomes property
				// A with that cast and no child.
				return ParseObjectAccess( arguments[0], enumerableItemType.ToIEnumerable(), null );
			}

			return ParseObjectAccess( lambdaExpressionBody, null );
		}

		private static Tuple<ParameterDescription, IParsedNode> ParseObjectAccess( Expression expression, IParsedNode child )
		{
			return ParseObjectAccess( expression, null, child );
		}

		/// <summary>
		/// Walks from the outermost member inward to the parameter, wrapping each member around the
		/// node built so far, so the returned chain runs from the parameter outward. For example,
		/// x.A.B first makes B holding child, then A holding B, and finally returns (x, A).
		/// castType comes from a Convert and is applied to the member directly inside it.
		/// </summary>
		private static Tuple<ParameterDescription, IParsedNode> ParseObjectAccess( Expression expression, Type castType, IParsedNode child )
		{
			if ( expression.NodeType == ExpressionType.Parameter)
				return Tuple.Create( new ParameterDescription( (ParameterExpression)expression ), child );

			if ( expression.NodeType == ExpressionType.MemberAccess )
			{
				var memberExpression = (MemberExpression)expression;
				PropertyInfo memberProperty = memberExpression.Member as PropertyInfo;
				if ( memberProperty == null )
					throw new ExpressionParsingException( expression, "expected a Property, got a {0}", memberExpression.Member.MemberType );

				var parsedProperty = new ParsedProperty( memberProperty, castType, child );
				// The owner expression is parsed with no cast, so a cast applies only to the
				// member it was found on.
				return ParseObjectAccess( memberExpression.Expression, parsedProperty );
			}

			if ( expression.NodeType == ExpressionType.Convert )
			{
				var unaryExpression = (UnaryExpression)expression;
				// For example, ((T)x.A).B gives property A with cast T and child B.
				return ParseObjectAccess( unaryExpression.Operand, unaryExpression.Type, child );
			}

			if ( expression.NodeType == ExpressionType.Call )
			{
				var methodExpression = (MethodCallExpression)expression;
				// Static calls are rejected here; the only static calls accepted are the top-level
				// ones recognized in ParseLambdaExpressionBody.
				if ( methodExpression.Object == null )
					throw new ExpressionParsingException( expression, "static methods are not supported ({0})", methodExpression.Method.Name );

				// Only the MethodInfo is kept. The call's argument expressions are dropped, and
				// ParsedMethod later supplies default values for them.
				var parsedMethod = new ParsedMethod( methodExpression.Method, castType, child );
				return ParseObjectAccess( methodExpression.Object, parsedMethod );
			}
			throw new ExpressionParsingException( expression, "unexpected expression type {0}", expression.NodeType );
		}
		#endregion

		#endregion
	}
}
