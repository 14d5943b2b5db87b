/*
 * Parse-tree node for TupleFrom over one or more child lambdas: its type is a Tuple of the
 * children's types, its expression is built by ExpressionExtensions.CallTupleFrom with the
 * ancestor expression as the concept, and it throws when used in a reference expression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace IxlaNo.Data
{
    internal class ParsedTupleFrom : ParsedNodeWithChildren, IParsedNode
    {
        public ParsedTupleFrom(IEnumerable<ParsedExpression> children) : base(children) { }

        public string ToString(string ancestorString)
        {
            return ToString(ancestorString, "TupleFrom");
        }

        public Type GetExpressionType()
        {
            // One type argument per child, in child order: two children of types int and string
            // give Tuple<int, string>; more than eight children throw.
            Type[] types = Children.Select(child => child.GetExpressionType()).ToArray();
            switch(types.Length)
            {
                case 1 : return typeof(Tuple<>).MakeGenericType(types);
                case 2 : return typeof(Tuple<,>).MakeGenericType(types);
                case 3 : return typeof(Tuple<,,>).MakeGenericType(types);
                case 4 : return typeof(Tuple<,,,>).MakeGenericType(types);
                case 5 : return typeof(Tuple<,,,,>).MakeGenericType(types);
                case 6 : return typeof(Tuple<,,,,,>).MakeGenericType(types);
                case 7 : return typeof(Tuple<,,,,,,>).MakeGenericType(types);
                case 8 : return typeof(Tuple<,,,,,,,>).MakeGenericType(types);
                default : throw new InvalidOperationException("Invalid number of children");
            }
        }

        public Expression ToExpression(Expression ancestorExpression)
        {
            LambdaExpression[] lambdaExpressions = Children.Select(child => child.ToExpression()).ToArray();
            // The ancestor becomes the first argument and the child lambdas follow; CallTupleFrom
            // throws ArgumentException when no TupleFrom overload takes that many arguments.
            return ExpressionExtensions.CallTupleFrom(ancestorExpression, lambdaExpressions);
        }

        public ITableOrJoinDescription ToTableOrJoin(Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin)
        {
            throw new ExpressionToColumnsException("{0} cannot be used in reference expressions", "TupleFrom");
        }
    }
}
