namespace IxlaNo.Data
{
    /// <summary>
    /// Marks a concept type as equivalent to T, so T's sorting directives apply to it.
    /// </summary>
    public interface IEquivalentTo<T>
    {
    }
}
