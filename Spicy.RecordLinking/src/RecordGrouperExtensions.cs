using System.Collections.Generic;
using IxlaNo.Encryption;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// Contains extensions to IRecordGrouper for ease-of-use on different graph implementations.
    /// </summary>
    public static class RecordGrouperExtensions
    {
        /// <summary>
        /// Takes a <see cref="RecordGroupNeighborhood"/> download from Patient Importer, and groups the records given the new link set.
        /// </summary>
        /// <param name="grouper">The record grouper to group the record.</param>
        /// <param name="newLinks">New links to use to create new record groups</param>
        /// <param name="neighborhoods">The existing record neighborhoods.</param>
        /// <param name="ignoreMissingGroups">Set to true to ignore elements in the links that have null group IDs.</param>
        /// <returns>The record group mutations that should be uploaded to Patient Importer.</returns>
        public static BriRecordGroupMutations GroupRecord(this IRecordGrouper grouper, IEnumerable<IPairwiseLink> newLinks, IEnumerable<RecordGroupNeighborhood> neighborhoods, bool ignoreMissingGroups = false)
        {
            // The graph is built fresh from the downloaded neighborhoods on every call, so nothing
            // carries over between calls.
            var graph = new RecordGroupGraph();
            graph.InsertRecordGroupNeighborhoods(neighborhoods);

            return grouper.GroupRecord(newLinks, graph, ignoreMissingGroups);
        }

        /// <summary>
        /// Takes the new links and inserts the pair(s) into a graph, mutates the given <see cref="RecordGroupGraph"/> to union record groups that
        /// are too similar, and creats new record groups where records are not similar enough to an existing record groups.
        /// </summary>
        /// <param name="grouper">The record grouper to group the record.</param>
        /// <param name="newLinks">New links to use to create new record groups</param>
        /// <param name="graph">The existing record groups.</param>
        /// <param name="ignoreMissingGroups">Set to true to ignore elements in the links that have null group IDs.</param>
        /// <returns>The record group mutations.</returns>
        public static BriRecordGroupMutations GroupRecord(this IRecordGrouper grouper, IEnumerable<IPairwiseLink> newLinks, RecordGroupGraph graph, bool ignoreMissingGroups = false)
        {
            // The mutator records the changes applied to the graph, and the grouper returns them
            // as the mutations to upload.
            return grouper.GroupRecord(newLinks, new RecordGroupMutator(graph), ignoreMissingGroups);
        }
    }
}
