/*
 * Parse-tree node for AnyOf over one or more child lambdas: it prints as ancestor.AnyOf( children
 * ), builds a call to the generic LambdaExpressionsExtensions.AnyOf through the shared base
 * helper, and throws when used in a reference expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace IxlaNo.Data
{
    internal class ParsedAnyOf : ParsedNodeWithChildren, IParsedNode
    {
        public ParsedAnyOf(IEnumerable<ParsedExpression> children) : base(children) {}

        public string ToString(string ancestorString)
        {
            return ToString(ancestorString, "AnyOf");
        }

        public Type GetExpressionType()
        {
            // Its type comes from the first child only, as an IEnumerable of that child's type.
            return Children.First().GetExpressionType().ToIEnumerable();
        }

        public Expression ToExpression(Expression ancestorExpression)
        {
            MethodInfo methodDefinition = typeof(LambdaExpressionsExtensions).GetMethod("AnyOf");
            return ToExpression(ancestorExpression, methodDefinition);
        }

        public ITableOrJoinDescription ToTableOrJoin(Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin)
        {
            throw new ExpressionToColumnsException("{0} cannot be used in reference expressions", "AnyOf");
        }
    }
}
