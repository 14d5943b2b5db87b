using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
    /// <summary>
    /// Helpers for matching parsed expression shapes and for building TupleFrom calls.
    /// </summary>
    public static class ExpressionExtensions
    {
        /// <summary>
        /// Casts the given expression to the type specified by 'expectedType' and checks if NodeType of resulting expression
        /// is same as 'expectedType'
        /// Returns casted expression if everything went fine. Throws <see cref="IxlaNo.Data.ExpressionParsingException"/>
        /// if the NodeType of expression is different from 'expectedType'.
        /// </summary>
        /// <typeparam name="T">The type to which to cast the given expression. It must be assignable to <see cref="System.Linq.Expressions.Expression"/></typeparam>
        /// <param name="expression">The Expression to cast</param>
        /// <param name="expectedType">The expected type of given expression after casting</param>
        /// <returns>Casted expression</returns>
        public static T Cast<T>(this Expression expression, ExpressionType expectedType) where T : Expression
        {
            if (expression.NodeType != expectedType)
            {
                throw new ExpressionParsingException(expression, "expected ExpressionType.{0}, got ExpressionType.{1}", expectedType, expression.NodeType);
            }

            return (T)expression;
        }

        public static bool IsStaticMethodCall(this Expression expression, Type declaringType, string name, out ReadOnlyCollection<Expression> arguments)
        {
            Expression obj;
            // Static calls have a null Object, and that distinguishes them from instance calls
            // with the same name.
            return expression.IsMethodCall(declaringType, name, out obj, out arguments) && obj == null;
        }

        /// <summary>
        /// The out parameters are set to null before any return, so callers may read them even when
        /// the result is false.
        /// </summary>
        public static bool IsMethodCall(this Expression expression, Type declaringType, string name, out Expression obj, out ReadOnlyCollection<Expression> arguments)
        {
            obj = null;
            arguments = null;
            if (expression == null || expression.NodeType != ExpressionType.Call)
            {
                return false;
            }

            var methodCallExpression = (MethodCallExpression)expression;
            // Matching uses the name and declaring type only, so any overload with that name
            // matches.
            if (methodCallExpression.Method.Name != name || methodCallExpression.Method.DeclaringType != declaringType)
            {
                return false;
            }

            obj = methodCallExpression.Object;
            arguments = methodCallExpression.Arguments;
            return true;
        }

        public static ReadOnlyCollection<Expression> GetNonEmptyNewArrayInitExpressions(this Expression expression)
        {
            // Cast throws first if the node is not NewArrayInit; only after that is an empty array
            // rejected.
            var nonEmptyExpressions = expression.Cast<NewArrayExpression>(ExpressionType.NewArrayInit).Expressions;
            if (nonEmptyExpressions.Count < 1)
            {
                throw new ExpressionParsingException(expression, "the array must have at least one value");
            }

            return nonEmptyExpressions;
        }

        /// <summary>
        /// Creates a new lambda expression, with the parameter of conceptGetter, whose body builds a tuple from the body of conceptGetter and all getters;
        /// throws <see cref="System.ArgumentNullException"/> on passing null for conceptGetter, getters or any of the getters,<br/>
        /// throws <see cref="System.ArgumentException"/> when the conceptGetter or any of getters does not have exactly one parameter or when a getter's parameter has the same name as the conceptGetter's parameter;
        /// </summary>
        /// <param name="conceptGetter"><see cref="System.Linq.Expressions.LambdaExpression"/> that takes a parameter to return a concept</param>
        /// <param name="getters"><see cref="System.Linq.Expressions.LambdaExpression"/> that takes a parameter (named differently from concepGetter's parameter) to return a tuple's item</param>
        /// <returns>A parameterized <see cref="System.Linq.Expressions.LambdaExpression"/> containing tuple of all concepGetter and getters</returns>
        public static LambdaExpression CallTupleFrom(LambdaExpression conceptGetter, params LambdaExpression[] getters)
        {
            if (conceptGetter == null)
            {
                throw new ArgumentNullException("conceptGetter");
            }

            if (conceptGetter.Parameters == null || conceptGetter.Parameters.Count != 1)
            {
                throw new ArgumentException("The lambda expression must have one parameter", "conceptGetter");
            }

            if (getters == null)
            {
                throw new ArgumentNullException("getters");
            }

            foreach (var getter in getters)
            {
                if (getter == null)
                {
                    throw new ArgumentNullException("getter[x]");
                }

                if (getter.Parameters == null || getter.Parameters.Count != 1)
                {
                    throw new ArgumentException("The lambda expression must have one parameter", "getter[x]");
                }

                // Distinct parameter names are required because the getters are embedded inside a
                // lambda that declares the concept parameter.
                if (conceptGetter.Parameters[0].Name == getter.Parameters[0].Name)
                {
                    throw new ArgumentException(string.Format("The lambda expression parameter cannot be called '{0}' - please choose a different name", getter.Parameters[0].Name), "conceptGetter");
                }
            }

            // The resulting lambda reuses the concept getter's parameter list, so its signature
            // matches conceptGetter.
            return Expression.Lambda(CallTupleFrom(conceptGetter.Body, getters), conceptGetter.Parameters);
        }

        /// <summary>
        /// Creates an expression containing Tuple containing concept and all getters with respective type composition of concept and getters;
        /// it uses method defined in <see cref="IxlaNo.Data.LambdaExpressionsExtensions"/>;
        /// throws <see cref="System.ArgumentNullException"/> on passing null for concept or getters,<br/>
        /// throws <see cref="System.ArgumentException"/> when the number of getters is greater than the methods defined in <see cref="IxlaNo.Data.LambdaExpressionsExtensions"/>;
        /// </summary>
        /// <param name="concept">Any expression that will return a concept</param>
        /// <param name="getters">Any <see cref="System.Linq.Expressions.Expression"/> that returns tuple's item</param>
        /// <returns>An <see cref="System.Linq.Expressions.Expression"/> that will brings a Tuple</returns>
        public static Expression CallTupleFrom(Expression concept, params LambdaExpression[] getters)
        {
            if (concept == null)
            {
                throw new ArgumentNullException("concept");
            }

            if (getters == null)
            {
                throw new ArgumentNullException("getters");
            }

            // Type arguments are ordered concept first, then each getter's body type; for example,
            // with a Patient concept and getters returning int and string this gives <Patient,
            // int, string>.
            List<Type> allTypes = new List<Type>() { concept.Type };
            allTypes.AddRange(getters.Select(getter => getter.Body.Type));

            List<Expression> allExpressions = new List<Expression>() { concept };
            // The getters are passed as lambda expressions, not bodies, so TupleFrom receives the
            // delegates themselves.
            allExpressions.AddRange(getters);

            // Looked up by getter count; with 2 getters this finds the three-argument TupleFrom.
            var methodInfo = GetTupleFromMethodInfo(getters.Length);

            if (methodInfo == null)
            {
                throw new ArgumentException(string.Format("There is no {0} method with {1} arguments", "TupleFrom", getters.Length), "getters");
            }

            return Expression.Call(methodInfo.MakeGenericMethod(allTypes.ToArray()), allExpressions.ToArray());
        }

        /// <summary>
        /// Get method info of methods that takes a concept and a number of tuple's item.
        /// </summary>
        /// <param name="gettersCount">The number of tuple's items taken by the method besides the concept (the method takes one argument more)</param>
        /// <returns>The matching method, or null if there is none</returns>
        public static MethodInfo GetTupleFromMethodInfo(int gettersCount)
        {
            // SingleOrDefault throws if two TupleFrom methods share the same parameter count.
            return typeof(LambdaExpressionsExtensions).GetMethods().SingleOrDefault(methodInfo => methodInfo.Name == "TupleFrom" && methodInfo.GetParameters().Length == gettersCount + 1);
        }
    }
}
