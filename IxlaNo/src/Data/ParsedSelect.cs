/*
 * Parse-tree node for Select with one child lambda, turned into a call to LINQ's Enumerable.Select
 * on the ancestor expression; unlike the AnyOf and TupleFrom nodes it passes column and
 * table-or-join resolution through to its child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
    internal class ParsedSelect : IParsedNode
    {
        public ParsedSelect(ParsedExpression child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            Child = child;
        }

        public ParsedExpression Child { get; private set; }

        public string ToString(string ancestorString)
        {
            // Child is formatted with its own ToString, with no ancestor text.
            return string.Format("{0}.{1}( {2} )", ancestorString, "Select", Child);
        }

        public Type GetExpressionType()
        {
            return Child.GetExpressionType().ToIEnumerable();
        }

        public Expression ToExpression(Expression ancestorExpression)
        {
            // Picks the Select overload whose selector is Func<,>, excluding the one whose
            // selector also receives the element index.
            var selectMethod = typeof(Enumerable).GetMethods().Single(methodInfo => methodInfo.Name == "Select" && methodInfo.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Func<,>));
            var selectLambdaExpression = Child.ToExpression();
            // Generic arguments are the child's parameter type and the lambda body's type, for
            // example Select<Person, string> for p => p.Name.
            return Expression.Call(selectMethod.MakeGenericMethod(Child.Parameter.Type, selectLambdaExpression.Body.Type), ancestorExpression, selectLambdaExpression);
        }

        public List<ColumnDescription> ToColumns(Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin)
        {
            return Child.ToColumns(parameterTableOrJoins, tableOrJoin);
        }

        public ITableOrJoinDescription ToTableOrJoin(Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin)
        {
            return Child.ToTableOrJoin(parameterTableOrJoins, tableOrJoin);
        }
    }
}
