using System.Collections.Generic;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// The contract for a record grouper
    /// </summary>
    public interface IRecordGrouper
    {
        /// <summary>
        /// Applies new pairwise links to record groups through the mutator and returns the
        /// resulting mutations.
        /// </summary>
        BriRecordGroupMutations GroupRecord(IEnumerable<IPairwiseLink> newLinks, RecordGroupMutator mutator, bool ignoreMissingGroups = false);
    }
}
