/*
 * Parse-tree node for SelectAnyOf over one or more child lambdas: it prints as
 * ancestor.SelectAnyOf( children ), builds a call to the generic
 * LambdaExpressionsExtensions.SelectAnyOf through the shared base helper, and throws when used in
 * a reference expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
    internal class ParsedSelectAnyOf : ParsedNodeWithChildren, IParsedNode
    {
        public ParsedSelectAnyOf(IEnumerable<ParsedExpression> children) : base(children) {}

        public string ToString(string ancestorString)
        {
            return ToString(ancestorString, "SelectAnyOf");
        }

        public Type GetExpressionType()
        {
            // Its type is an IEnumerable of the first child's type only.
            return Children.First().GetExpressionType().ToIEnumerable();
        }

        public Expression ToExpression(Expression ancestorExpression)
        {
            MethodInfo methodDefinition = typeof(LambdaExpressionsExtensions).GetMethod("SelectAnyOf");
            return ToExpression(ancestorExpression, methodDefinition);
        }

        public ITableOrJoinDescription ToTableOrJoin(Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin)
        {
            throw new ExpressionToColumnsException("{0} cannot be used in reference expressions", "SelectAnyOf");
        }
    }
}
