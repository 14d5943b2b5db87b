namespace IxlaNo.Data
{
    /// <summary>
    /// A type that can be persisted with a stable key.
    /// </summary>
    public interface IKeyedConcept<TKey> where TKey : struct
    {
        /// <summary>
        /// Gets or sets a stable identifier. This object may only
        /// be persisted once. Before persistence, this value should be null.
        /// After persisting this object, the ID will be set to a non-null
        /// value.
        /// </summary>
        [Column("id")]
        TKey? ID { get; set; }
    }
}
