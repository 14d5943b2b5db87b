/*
 * Immutable result holding a required table alias plus an optional sub-query part: two column
 * descriptions and a renderer of type T, which must be a class implementing IColumnRenderer.
 */
using System;

namespace IxlaNo.Data
{
  public class RenderWithSubQueryResult<T> where T : class, IColumnRenderer
  {
    public RenderWithSubQueryResult(string tableAlias)
      : this(tableAlias, null, null, null)
    {
    }

    /// <summary>
    /// Reuses another result's sub-query parts under a new alias; a null otherResult throws
    /// NullReferenceException before the body runs.
    /// </summary>
    public RenderWithSubQueryResult(string tableAlias, RenderWithSubQueryResult<T> otherResult)
      : this(tableAlias, otherResult.InSubQueryColumn, otherResult.SubQueryColumn, otherResult.SubQueryRenderer)
    {
    }

    public RenderWithSubQueryResult(string tableAlias, RenderedColumnDescription inSubQueryColumn, RenderedColumnDescription subQueryColumn, T subQueryRenderer)
    {
      // An empty alias is rejected too, while the sub-query arguments may all be null.
      if (string.IsNullOrEmpty(tableAlias))
      {
        throw new ArgumentNullException("tableAlias");
      }
      TableAlias = tableAlias;
      InSubQueryColumn = inSubQueryColumn;
      SubQueryColumn = subQueryColumn;
      SubQueryRenderer = subQueryRenderer;
    }

    public string TableAlias { get; private set; }
    public RenderedColumnDescription InSubQueryColumn { get; private set; }
    public RenderedColumnDescription SubQueryColumn { get; private set; }
    public T SubQueryRenderer { get; private set; }
  }
}
