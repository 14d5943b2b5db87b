using System;

namespace IxlaNo.Data
{
    /// <summary>
    /// Maps a property or method to its column. A member that leads to another concept also names
    /// the column it joins on that concept's table; when the relation goes through a link table,
    /// that table is named with the link table's columns for this side (source) and the other side
    /// (target).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string columnName)
        {
            this.ColumnName = columnName;
        }

        public ColumnAttribute(string columnName, string referencedColumnName)
            : this(columnName)
        {
            this.ReferencedColumnName = referencedColumnName;
        }

        public ColumnAttribute(string columnName, string relationshipSourceColumnName, string relationshipTableName,
            string relationshipTargetColumnName, string referencedColumnName)
            : this(columnName, referencedColumnName)
        {
            this.RelationshipSourceColumnName = relationshipSourceColumnName;
            this.RelationshipTableName = relationshipTableName;
            this.RelationshipTargetColumnName = relationshipTargetColumnName;
        }

        public string ColumnName { get; set; }
        public string ReferencedColumnName { get; set; }
        public string RelationshipTableName { get; set; }
        public string RelationshipIDColumnName { get; set; }
        public string RelationshipSourceColumnName { get; set; }
        public string RelationshipTargetColumnName { get; set; }
        public int? MaxLength { get; set; }

        /// <summary>
        /// Attribute syntax cannot set a nullable property, so a length is written as
        /// [Column("name", MaxLengthValue = 50)]; MaxLength stays null while it is unset.
        /// </summary>
        public int MaxLengthValue
        {
            get { return MaxLength ?? 0; }
            set { MaxLength = value; }
        }
    }
}
