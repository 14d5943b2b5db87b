using System.Collections.Generic;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// The contract for a record linker
    /// </summary>
    public interface IRecordLinker
    {
        /// <summary>
        /// Returns one link per matched pair; unmatched pairs are omitted.
        /// </summary>
        List<SystemLink> GetRecordLinks(IEnumerable<RecordPairSimilarity> similarities);
    }
}
