namespace IxlaNo.Data
{
    /// <summary>
    /// A type that can be persisted with a stable key and a natural key. A natural 
    /// key is a key that would be useful to other applications or as a foreign key
    /// in a different table.
    /// </summary>
    public interface INaturalKeyedConcept<TNaturalKey>
    {
        TNaturalKey NaturalKey { get;  }
    }
}
