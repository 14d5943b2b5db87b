/*
 * Parses a lambda string such as "x => x.A.B" into a ParsedExpression by recursive descent. It
 * reads tokens one at a time from a Tokenizer into _currentToken. Each parse method expects a
 * known current token on entry and leaves _currentToken on the first token after what it consumed.
 * _symbols maps the lambda parameter names in scope to their types, so a nested lambda body may
 * start from an enclosing parameter; each name is removed once its lambda ends. ParseBody returns
 * a ParseBodyResult holding either the next node or a cast type from AsEnumerable(), and the
 * caller folds it into the member that precedes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
	public partial class ParsedExpression
	{
		#region Expression Parser

		private class ExpressionParser
		{
			#region Exported
			public ExpressionParser( Type parameterType, string expressionString )
			{
				_parameterType = parameterType;
				_tokenizer = new Tokenizer( expressionString );
				_symbols = new Dictionary<string, Type>();
				// No token has been read yet; the first GetNextSymbol in ParseLambdaExpression
				// reads it.
				_currentToken = null;
			}

			public ParsedExpression Parse()
			{
				var expression = ParseLambdaExpression( _parameterType );
				// The top-level lambda must consume the whole input; trailing text such as a
				// second lambda is reported as an unexpected token.
				if (  _currentToken.Kind != TokenKind.EndOfInput )
					throw CreateUnexpectedTokenException( "end of input" );

				return expression;
			}
			#endregion

			#region Parse LambdaExpression
			/// <summary>
			/// Reads "name =&gt; name" and then the body. It returns with _currentToken on the
			/// token after the body, which is ',', ')' or end of input.
			/// </summary>
			private ParsedExpression ParseLambdaExpression( Type parameterType )
			{
				string parameterSymbol = GetNextSymbol();
				// A nested lambda may not reuse an enclosing parameter's name.
				if ( _symbols.ContainsKey( parameterSymbol ) )
					throw new ExpressionParsingException( _tokenizer.Input, "duplicate parameter name '{0}' at position {1}", parameterSymbol, _currentToken.Position );

				_symbols.Add( parameterSymbol, parameterType );

				if ( GetNextToken().Kind != TokenKind.Arrow )
					throw CreateUnexpectedTokenException( "'=>'" );

				string bodyParameterSymbol = GetNextSymbol();
				Type bodyParameterType;
				// The body may start from any parameter in scope. For example, in "x =>
				// x.A.Select(y => x.B)" the inner body starts from x and takes x's type.
				if ( !_symbols.TryGetValue( bodyParameterSymbol, out bodyParameterType ) )
					throw new ExpressionParsingException( _tokenizer.Input, "unknown symbol '{0}' at position {1}", bodyParameterSymbol, _currentToken.Position );

				IParsedNode body = ParseBodyOnNextToken( bodyParameterType );
				var parsedExpression = new ParsedExpression( new ParameterDescription( parameterSymbol, parameterType ), new ParameterDescription( bodyParameterSymbol, bodyParameterType ), body );
				// The name is removed so that sibling lambdas, such as the several arguments of
				// AnyOf, can reuse it.
				_symbols.Remove( parameterSymbol );
				return parsedExpression;
			}

			private IParsedNode ParseBodyOnNextToken( Type type )
			{
				// Moves past the body parameter's symbol, so ParseBody starts on the token that
				// follows it.
				GetNextToken();
				return ParseBody( type ).Node;
			}

			private ParseBodyResult ParseBody( Type type )
			{
				// End of input, ')' or ',' ends the chain with a null node; anything else must be
				// '.' followed by a member name.
				if ( _currentToken.Kind == TokenKind.EndOfInput || _currentToken.Kind == TokenKind.CloseParenthesis || _currentToken.Kind == TokenKind.Comma )
					return new ParseBodyResult( (IParsedNode)null );

				if ( _currentToken.Kind != TokenKind.Dot )
					throw CreateUnexpectedTokenException( "'.', ')', ',' or end of input" );

				string symbol = GetNextSymbol();
				// This also moves past the member name. In the property branch, the recursive
				// ParseBody therefore starts on the token after the name, as it expects.
				if ( GetNextToken().Kind == TokenKind.OpenParenthesis )
				{
					MethodInfo methodInfo;
					switch ( symbol )
					{
						case "Select":
							// The Select lambda is typed with the collection's item type. Select,
							// AnyOf, TupleFrom, SelectAnyOf and AsEnumerable return without
							// parsing further members, so each one must end its chain.
							ParsedExpression parsedLambdaExpression = ParseLambdaExpression( GetEnumerableTypeFor( type, "Select" ) );
							SkipCloseParenthesis();
							return new ParseBodyResult( new ParsedSelect( parsedLambdaExpression ) );

						case "AnyOf":
							// AnyOf lambdas take the current type itself rather than an item type.
							var parsedLambdaExpressions = ParseLambdaExpressionsWithSameType( type, "AnyOf" );
							return new ParseBodyResult( new ParsedAnyOf( parsedLambdaExpressions ) );

						case "TupleFrom":
							parsedLambdaExpressions = ParseLambdaExpressions( type );
							// The number of lambdas must match an overload found by
							// GetTupleFromMethodInfo.
							if ( ExpressionExtensions.GetTupleFromMethodInfo( parsedLambdaExpressions.Count ) == null )
								throw new ExpressionParsingException( _tokenizer.Input, "there is no {0} method with {1} arguments", "TupleFrom", parsedLambdaExpressions.Count );

							return new ParseBodyResult( new ParsedTupleFrom( parsedLambdaExpressions ) );

						case "SelectAnyOf":
							parsedLambdaExpressions = ParseLambdaExpressionsWithSameType( GetEnumerableTypeFor( type, "SelectAnyOf" ),
								"SelectAnyOf" );
							return new ParseBodyResult( new ParsedSelectAnyOf( parsedLambdaExpressions ) );

						case "AsEnumerable":
							// The parentheses must be empty: this reads the token after '(' and
							// requires it to be ')'.
							GetNextToken();
							SkipCloseParenthesis();
							// A cast type is returned instead of a node; the calling member
							// becomes that cast with no child.
							return new ParseBodyResult( GetEnumerableTypeFor( type, "AsEnumerable" ).ToIEnumerable() );
							
						default:
							// Any other name must be a method of the current type. Type.GetMethod
							// throws AmbiguousMatchException when overloads share the name.
							methodInfo = type.GetMethod( symbol );
							if ( methodInfo == null )
								throw new ExpressionParsingException( _tokenizer.Input, "unknown or not supported method '{0}'", symbol );
							break;
					}

					// Argument tokens are skipped without being parsed until ')' or end of input;
					// for example, "x.F(1, 2)" keeps only F.
					do
						GetNextToken();
					while ( _currentToken.Kind != TokenKind.CloseParenthesis && _currentToken.Kind != TokenKind.EndOfInput );
					// Reaching end of input instead of ')' throws here.
					SkipCloseParenthesis();


					ParseBodyResult childResult = ParseBody( methodInfo.ReturnType );
					
					// When the child was AsEnumerable(), its cast replaces the child. Otherwise
					// the method's return type is used as the cast, and the parsed child follows.
					return new ParseBodyResult( childResult.CastType != null ? new ParsedMethod( methodInfo, childResult.CastType, null ) : new ParsedMethod( methodInfo, methodInfo.ReturnType, childResult.Node ) );
				}
				else
				{
					PropertyInfo property = type.GetProperty( symbol );
					if ( property == null )
						throw new ExpressionParsingException( _tokenizer.Input, "'{0}' is not a property of {1}", symbol, type.Name );

					ParseBodyResult childResult = ParseBody( property.PropertyType );
					// Properties follow the same rule: an AsEnumerable() cast, or else the
					// declared property type with the parsed child.
					return new ParseBodyResult( childResult.CastType != null ? new ParsedProperty( property, childResult.CastType, null ) : new ParsedProperty( property, property.PropertyType, childResult.Node ) );
				}
			}

			private Type GetEnumerableTypeFor( Type type, string methodName )
			{
				// The type must implement IEnumerable<>; its item type becomes the lambda
				// parameter type.
				Type itemType = type.GetIEnumerableItemType();
				if ( itemType == null )
					throw new ExpressionParsingException( _tokenizer.Input, "cannot apply {0} to a property that does not implement IEnumerable<>", methodName );

				return itemType;
			}

			private List<ParsedExpression> ParseLambdaExpressionsWithSameType( Type parameterType, string methodName )
			{
				List<ParsedExpression> parsedLambdaExpressions = ParseLambdaExpressions( parameterType );
				// First() cannot fail, because ParseLambdaExpressions always parses at least one
				// lambda.
				Type firstLambdaExpressionType = parsedLambdaExpressions.First().GetExpressionType();
				// Each lambda's result type, as given by GetExpressionType, must equal the first
				// one's.
				if ( parsedLambdaExpressions.Skip( 1 ).Any( lambdaExpression => lambdaExpression.GetExpressionType() != firstLambdaExpressionType ) )
					throw new ExpressionParsingException( _tokenizer.Input, "all arguments of {0} must return values of the same type", methodName );

				return parsedLambdaExpressions;
			}

			/// <summary>
			/// On entry _currentToken is '('. Each ParseLambdaExpression reads past it, or past
			/// ',', through GetNextSymbol. For example, "(a =&gt; a.B, a =&gt; a.C)" stops on ','
			/// after a.B, loops, stops on ')' after a.C, and then skips the ')'.
			/// </summary>
			private List<ParsedExpression> ParseLambdaExpressions( Type parameterType )
			{
				var lambdaExpressions = new List<ParsedExpression>();

				do
				{
					lambdaExpressions.Add( ParseLambdaExpression( parameterType ) );
				}
				while ( _currentToken.Kind == TokenKind.Comma );

				SkipCloseParenthesis();
				return lambdaExpressions;
			}
			#endregion

			#region Test and Skip
			private void SkipCloseParenthesis()
			{
				// The ')' is checked and consumed, leaving _currentToken on the following token.
				if ( _currentToken.Kind != TokenKind.CloseParenthesis )
					throw CreateUnexpectedTokenException( "')'" );
				GetNextToken();
			}

			private string GetNextSymbol()
			{
				if ( GetNextToken().Kind != TokenKind.Symbol )
					throw CreateUnexpectedTokenException( "a symbol" );
				return _currentToken.Value;
			}
			#endregion

			#region Get next token
			private Token GetNextToken()
			{
				_currentToken = _tokenizer.GetNextToken();
				return _currentToken;
			}
			#endregion

			#region Error
			private ExpressionParsingException CreateUnexpectedTokenException( string expecting )
			{
				// The message includes the whole input, the unexpected token and its position.
				return new ExpressionParsingException( _tokenizer.Input, "unexpected {0} at position {1}. Expecting {2}", _currentToken, _currentToken.Position, expecting );
			}
			#endregion

			#region Private
			private readonly Type _parameterType;
			private readonly Dictionary<string, Type> _symbols;
			private readonly Tokenizer _tokenizer;
			private Token _currentToken;
			#endregion
		}

		/// <summary>
		/// Holds exactly one of the two: a node, which may be null at the end of a chain, or a
		/// non-null cast type.
		/// </summary>
		private class ParseBodyResult
		{
			public ParseBodyResult( IParsedNode node )
			{
				Node = node;
				CastType = null;
			}

			public ParseBodyResult( Type castType )
			{
				if ( castType == null )
					throw new ArgumentNullException( "castType" );

				Node = null;
				CastType = castType;
			}

			public IParsedNode Node { get; private set; }

			public Type CastType { get; private set; }
		}
		#endregion
	}
}
