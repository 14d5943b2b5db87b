namespace IxlaNo.Data
{
    /// <summary>
    /// A marker interface for properties in classes passed to Store.Query.
    /// </summary>
    public interface IQueryFilter
    {
        /// <summary>
        /// Returns nothing, so an invalid filter can only be reported by throwing.
        /// </summary>
        void Validate();
    }
}
