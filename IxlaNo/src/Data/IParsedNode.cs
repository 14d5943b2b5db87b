/*
 * Contract for one node of a parsed expression path. Given what its ancestor produced, a node
 * renders itself as text, as a LINQ Expression, or as column and table-or-join descriptions, using
 * a map from parameter names to tables or joins.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace IxlaNo.Data
{
    public interface IParsedNode
    {
        string ToString(string ancestorString);
        Type GetExpressionType();
        Expression ToExpression(Expression ancestorExpression);
        List<ColumnDescription> ToColumns(Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin);
        ITableOrJoinDescription ToTableOrJoin(Dictionary<string, ITableOrJoinDescription> parameterTableOrJoins, ITableOrJoinDescription tableOrJoin);
    }
}
