using System;

namespace IxlaNo.Data
{
    /// <summary>
    /// Equatable, so two descriptions of the same path can be recognized as one.
    /// </summary>
    public interface ITableOrJoinDescription : IEquatable<ITableOrJoinDescription>
    {
        string Render(IColumnRenderer renderer, JoinType joinType);
        ITableOrJoinDescription GetFirstToManyJoin();
        /// <summary>
        /// previousResult carries what earlier steps produced. isInitial marks the first call in
        /// the chain.
        /// </summary>
        RenderWithSubQueryResult<TRenderer> RenderWithSubQuery<TRenderer>(ISubQueryColumnRenderer<TRenderer> renderer, RenderWithSubQueryResult<TRenderer> previousResult, 
            bool isInitial, JoinType joinType, JoinType subQueryJoinType) where TRenderer : class, IColumnRenderer;
        /// <summary>
        /// Returns a combined description instead of a void, so results can be chained.
        /// </summary>
        ITableOrJoinDescription Concat(ITableOrJoinDescription otherTableOrJoin);
        ITableOrJoinDescription Reverse();
        /// <summary>
        /// Replaces the existing to to comparison type with the new column name. The new TableOrJoin is guaranteed to exclude comparisons to the existing type.
        /// </summary>
        ITableOrJoinDescription Reverse(ITableOrJoinDescription existingTableOrJoin, string existingColumnName, string newColumnName);
    }
}
