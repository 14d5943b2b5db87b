/*
 * Holds a serializable sort specification (a column description, a direction and an optional
 * function) that compares by value and renders into an ORDER BY column. Render has the column
 * render itself for a left-or-inner join, then either orders by the rendered alias and name
 * directly or wraps them in a numeric cast expression. Equality and hashing use the same three
 * members.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
    [DataContract]
    public class SortColumn : IEquatable<SortColumn>
    {
        internal SortColumn(ColumnDescription column, OrderByType direction, SortColumnFunction function)
        {
            // Equals and GetHashCode call Column members without checking for null, so rejecting
            // null here keeps them from throwing.
            if (column == null)
                throw new ArgumentNullException("column");

            Column = column;
            Direction = direction;
            Function = function;
        }

        [DataMember]
        public ColumnDescription Column { get; private set; }
        [DataMember]
        public OrderByType Direction { get; private set; }
        [DataMember]
        public SortColumnFunction Function { get; private set; }

        public override string ToString()
        {
            // Any direction other than Ascending is shown as "desc".
            var directionAbbreviation = Direction == OrderByType.Ascending ? "asc" : "desc";
            if (Function == SortColumnFunction.None)
                return string.Format("{0} {1}", Column, directionAbbreviation);

            return string.Format("{0}({1}) {2}", Function, Column, directionAbbreviation);
        }

        public override bool Equals(object obj)
        {
            // An object that is not a SortColumn becomes null through the cast and compares
            // unequal.
            return Equals(obj as SortColumn);
        }

        public bool Equals(SortColumn other)
        {
            if (other == null)
                return false;

            return Column.Equals(other.Column)
                   && Direction == other.Direction
                   && Function == other.Function;
        }

        public override int GetHashCode()
        {
            // Equal instances combine the same three hashes, so they get equal hash codes.
            return Column.GetHashCode()
                   ^ Direction.GetHashCode()
                   ^ Function.GetHashCode();
        }

        public OrderByColumn Render(IColumnRenderer renderer)
        {
            var renderedColumn = Column.Render(renderer, JoinType.LeftOrInner);
            switch (Function)
            {
                case SortColumnFunction.None:
                    return new OrderByColumn(renderedColumn.TableAlias, renderedColumn.ColumnName, Direction);
                case SortColumnFunction.ToNumeric:
                    // The format string wraps the rendered column in CAST(... AS Numeric), so
                    // ordering compares numeric values.
                    var castColumnExpression = new ComputedTableColumn(renderedColumn.TableAlias, 
                                                                       renderedColumn.ColumnName,
                                                                       "CAST({0} AS Numeric)");
                    return new OrderByColumn(castColumnExpression, Direction);
                default:
                    // Any function value other than None and ToNumeric ends up here.
                    throw new InvalidOperationException(string.Format("Unknown or not support sort function {0}", Function));
            }
        }
    }
}
