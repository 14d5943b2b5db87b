/*
 * Shared base for nodes holding a non-empty list of parsed child lambdas, giving them a common
 * text form, a call expression that passes an array of the child lambdas to a generic method, and
 * the combined columns of all children in child order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
    internal abstract class ParsedNodeWithChildren
    {
        public ParsedNodeWithChildren(IEnumerable<ParsedExpression> children)
        {
            // An empty sequence is rejected with the same ArgumentNullException as null.
            if (children == null || !children.Any())
            {
                throw new ArgumentNullException("children");
            }

            // The children are copied into a new list, so later changes to the passed sequence do
            // not reach Children.
            Children = new List<ParsedExpression>(children).AsReadOnly();
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<ParsedExpression> Children { get; private set; }

        protected string ToString(string ancestorString, string methodName)
        {
            var childrenStrings = from child in Children select child.ToString();
            var childrenString = string.Join(", ", childrenStrings);

            return string.Format("{0}.{1}( {2} )", ancestorString, methodName, childrenString);
        }

        protected Expression ToExpression(Expression ancestorExpression, MethodInfo methodDefinition)
        {
            var childrenLambdaExpressions = Children.Select(child => child.ToExpression()).ToArray();
            // The array element type and the generic arguments come from the first child: for
            // children p => p.Name and p => p.Alias over Person with string bodies, the call is
            // Method<Person, string>(ancestor, new[] { ... }).
            var childrenLambdaExpressionsType = childrenLambdaExpressions[0].Type;
            var lambdaExpressionNewArrayInitExpression = Expression.NewArrayInit(childrenLambdaExpressionsType, childrenLambdaExpressions);

            return Expression.Call(methodDefinition.MakeGenericMethod(Children[0].Parameter.Type, childrenLambdaExpressions[0].Body.Type), ancestorExpression, lambdaExpressionNewArrayInitExpression);
        }

        public List<ColumnDescription> ToColumns(Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin)
        {
            return Children.SelectMany(child => child.ToColumns(parameterTableOrJoins, tableOrJoin)).ToList();
        }
    }
}
