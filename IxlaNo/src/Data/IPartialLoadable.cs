namespace IxlaNo.Data
{
    /// <summary>
    /// Non-generic base, so callers can set or test partial loading without knowing the concept
    /// type.
    /// </summary>
    public interface IPartialLoadable
    {
        /// <summary>
        /// One-way flag: nothing here clears it. Clone in the generic form is documented to set it,
        /// so a clone never reports being fully loaded.
        /// </summary>
        void SetIsPartiallyLoaded();
        /// <summary>
        /// When this is true, properties left out by the loading directive may hold defaults rather
        /// than stored values.
        /// </summary>
        bool IsPartiallyLoaded { get; }
    }

    /// <summary>
    /// A type that supports incorporating data from other copies of itself.
    /// </summary>
    public interface IPartialLoadable<TConcept> : IPartialLoadable
    {
        /// <summary>
        /// Merges data from 'loadedConcept'. The result of fully merging an instance
        /// with its previous state and a partially loaded instance is
        /// the same as the full state of the instance. Merging always is
        /// done in-place; the original instance is returned.
        /// </summary>
        TConcept Merge(TConcept loadedConcept, PartialLoadingDirective<TConcept> loadingDirective);

        /// <summary>
        /// Clones this object, removing data that was not asked for in 
        /// the idealized 'loadingDirective'. Clone is an expensive operation.
        /// 
        /// If the instance is already partially loaded:
        /// 1. This object does not need to be already loaded with additional data 
        ///    requested in 'loadingDirective'.
        /// 2. Data that is already loaded should be removed if it was not loaded 
        ///    this time. If the instance is currently not fully loaded, removing
        ///    partially loaded non-object or the sub-properties of objects is not 
        ///    required, although this method might still do it.
        /// 
        /// It is implied that THIS method ensures IsPartiallyLoaded is set
        /// to true in all cases.
        /// </summary>
        TConcept Clone(PartialLoadingDirective<TConcept> loadingDirective);
    }
}
