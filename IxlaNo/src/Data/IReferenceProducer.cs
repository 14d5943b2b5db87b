namespace IxlaNo.Data
{
    /// <summary>
    /// Hooks that move references between keys and natural keys on either side of a persist.
    /// </summary>
    public interface IReferenceProducer
    {
        /// <summary>
        /// Assigns keys to values currently pointing to natural keys.
        /// </summary>
        void ProduceNaturalKeyReferences();

        void BeforePersist();

        /// <summary>
        /// Assigns natural keys to values currently pointing to keys.
        /// </summary>
        void AfterPersist();
    }
}
