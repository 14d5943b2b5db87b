using System;
using System.Linq.Expressions;

namespace IxlaNo.Data
{
    /// <summary>
    /// Extracts the name of a single property from a lambda such as m =&gt; m.Name.
    /// </summary>
    internal class ExpressionParser
    {
        public string GetPropertyName<TInput, TResult>(Expression<Func<TInput, TResult>> expression)
        {
            if (expression.Parameters.Count != 1)
            {
                throw new Exception(string.Format("Expected 1 parameter. Got {0}", expression.Parameters.Count));
            }
            if (expression.NodeType != ExpressionType.Lambda)
            {
                throw new Exception(string.Format("Expected ExpressionType.Lambda. Got ExpressionType.{0}", expression.NodeType));
            }

            MemberExpression memberExpression;
            // The cast below throws InvalidCastException if the Convert operand is not a member
            // access.
            if (expression.Body.NodeType == ExpressionType.MemberAccess)
            {
                memberExpression = (MemberExpression)expression.Body;
            }
            else if (expression.Body.NodeType == ExpressionType.Convert)
            {
                // If the property is Nullable<T>, the expression that comes in with be:
                //      Convert(m.Age).Value
                // So unwrap the Convert() before proceeding
                memberExpression = (MemberExpression)((UnaryExpression)expression.Body).Operand;
            }
            else
            {
                throw new Exception(string.Format("Expected ExpressionType.MemberAccess or ExpressionType.Convert. Got ExpressionType.{0}", expression.Body.NodeType));
            }

            // DataObject descendants should refer to their own properties (m.FirstName),
            // DataQueryEnumerable extensions refer to a DataQueryStep's DataObject.
            //      For example, want to filter a list of patients returned by DataQueryStep#GetA1cValues:
            //          m => m.QueryStep.GetA1cValues().Select(l => l.Value).Where(
            //              a1cValue => (a1cValue >= 6.5 && a1cValue <= 10))
            // So, when resolving the Where(a1cValue =>), a1cValue is referred to as
            //      Convert(Inner1.Value)
            if (memberExpression.Expression.NodeType != ExpressionType.Parameter && memberExpression.Expression.NodeType != ExpressionType.Convert)
            {
                throw new Exception(string.Format("Expected ExpressionType.Parameter or ExpressionType.Convert. Got ExpressionType.{0}", memberExpression.Expression.NodeType));
            }

            return memberExpression.Member.Name;
        }
    }
}
