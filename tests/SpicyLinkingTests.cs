/*
 * These tests cover the linking primitives: RecordGroupGraph, which holds record groups, scored
 * Similar/Different relations between them and a record-to-group lookup, and
 * RecordGroupRelationCollection, which keys relations by group pair. They also cover the relation
 * scorer, review actions that produce linking guidance and survive an XmlSerializer round trip,
 * and the builders that hash permutations into blinded identifiers. The helpers G and Group make
 * GUIDs and groups from small integers, so the expected values can be written as plain numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using IxlaNo.Encryption;
using Spicy.Primitives;
using Xunit;

namespace Tests
{
    public class SpicyLinkingTests
    {
        /// <summary>
        /// The integer fills the first GUID field and every other byte is zero, so
        /// G(0x11).ToString() starts "00000011" and its characters 6–7 are "11".
        /// </summary>
        private static Guid G(int n)
        {
            return new Guid(n, 0, 0, new byte[8]);
        }

        /// <summary>
        /// Builds a group with ID G(id) whose members are records with IDs G(r), one per argument.
        /// </summary>
        private static RecordGroup Group(int id, params int[] records)
        {
            var group = new RecordGroup(G(id));
            group.Members.AddRange(records.Select(r => new Spicy.Primitives.Record { ID = G(r) }));
            return group;
        }

        [Fact]
        public void GraphAnswersSimilarAndDifferentQueriesAndForgetsRemovedGroups()
        {
            var graph = new RecordGroupGraph();
            graph.InsertRecordGroups(new[] { Group(1, 101, 102), Group(2, 201), Group(3, 301) });
            // The first relation is given as (2, 1) but is found for either order of the pair.
            graph.InsertRecordGroupRelations(new[]
            {
                new RecordGroupRelation(G(2), G(1), RecordGroupRelationType.Similar, 0.8m),
                new RecordGroupRelation(G(1), G(3), RecordGroupRelationType.Different, 0.1m),
            });

            Assert.Equal(G(1), graph.GetRecordGroupByRecordID(G(102)).ID);
            Assert.True(graph.AreSimilar(G(1), G(2)) && graph.AreSimilar(G(2), G(1)));
            Assert.True(graph.AreDifferent(G(3), G(1)));
            Assert.False(graph.AreSimilar(G(2), G(3)));
            Assert.Equal(new[] { G(2) }, graph.GetSimilarRecordGroups(G(1)).Select(g => g.ID.Value));
            Assert.Equal(new[] { G(3) }, graph.GetDifferentRecordGroups(G(1)).Select(g => g.ID.Value));

            // 201 is the only member of group 2, so removing it removes the group and its relation
            // to group 1.
            graph.RemoveRecord(G(201));
            Assert.False(graph.ContainsRecordGroup(G(2)));
            Assert.Empty(graph.GetSimilarRecordGroups(G(1)));
            Assert.Equal(new[] { G(3) }, graph.GetAllRelatedRecordGroupIDs(G(1)));

            // Removing one of two members keeps the group and drops only that record from the
            // lookup.
            graph.RemoveRecord(G(101));
            Assert.Equal(new[] { G(102) }, graph.GetRecordGroup(G(1)).GetRecordIDs());
            Assert.False(graph.ContainsRecordGroupForRecordID(G(101)));

            // Removal accepts the pair in the opposite order from insertion.
            graph.RemoveRecordGroupRelation(G(3), G(1));
            Assert.Empty(graph.RecordGroupRelations);
            Assert.Empty(graph.GetAllRelatedRecordGroupIDs(G(3)));
        }

        [Fact]
        public void GraphReplacesANeighborhoodAndDropsMembersTakenByALaterGroup()
        {
            var graph = new RecordGroupGraph();
            graph.InsertRecordGroups(new[] { Group(1, 101, 102), Group(2, 201), Group(3, 301) });
            graph.InsertRecordGroupRelation(new RecordGroupRelation(G(1), G(2), RecordGroupRelationType.Similar, 0.5m));

            // The neighborhood replaces the anchor's relations, so 1–2 is dropped and 1–3 is
            // added.
            graph.InsertRecordGroupNeighborhood(new RecordGroupNeighborhood
            {
                Anchor = Group(1, 101, 102),
                Relations = { new RecordGroupRelation(G(1), G(3), RecordGroupRelationType.Similar, 0.7m) }
            });
            Assert.Equal(new[] { G(3) }, graph.GetSimilarRecordGroups(G(1)).Select(g => g.ID.Value));
            Assert.Empty(graph.GetRecordGroupRelationsToGroup(G(2)));

            // Group 4 takes 102 and 301 from groups 1 and 3. The cleanup strips them from those
            // earlier groups, removes group 3 once it is empty, and removes its relation to group
            // 1.
            graph.InsertRecordGroup(Group(4, 102, 301));
            graph.RemoveOldMembersAndGroups();

            Assert.Equal(new[] { G(101) }, graph.GetRecordGroup(G(1)).GetRecordIDs());
            Assert.False(graph.ContainsRecordGroup(G(3)));
            Assert.Empty(graph.GetRecordGroupRelationsToGroup(G(1)));
            // G(9) was never inserted. ToList forces the lazy query, so a throw from either call
            // satisfies the assert.
            Assert.Throws<InvalidOperationException>(() =>
            {
                graph.InsertRecordGroupRelation(new RecordGroupRelation(G(4), G(9), RecordGroupRelationType.Different, 0m));
                graph.GetDifferentRecordGroups(G(4)).ToList();
            });
        }

        [Fact]
        public void RemovingAGroupOrARecordLeavesRecordsThatALaterGroupTookWithIt()
        {
            var graph = new RecordGroupGraph();
            graph.InsertRecordGroups(new[] { Group(1, 101, 102), Group(2, 201, 202) });
            // Group 3 takes 102 and 202, which groups 1 and 2 still list.
            graph.InsertRecordGroup(Group(3, 102, 202));

            // Removing 101 and then group 2 must not drop 102 or 202 from the lookup, because both
            // now resolve to group 3.
            graph.RemoveRecord(G(101));
            graph.RemoveRecordGroup(G(2));

            Assert.Equal(G(3), graph.GetRecordGroupByRecordID(G(102)).ID);
            Assert.Equal(G(3), graph.GetRecordGroupByRecordID(G(202)).ID);
        }

        [Fact]
        public void RelationCollectionKeysPairsInEitherOrderAndReplacesInPlace()
        {
            var relations = new RecordGroupRelationCollection();
            relations.Add(new RecordGroupRelation(G(2), G(1), RecordGroupRelationType.Similar, 0.5m));
            // The reversed pair replaces the first entry instead of adding one, which is why the
            // count is 2 and the type is Different.
            relations.Add(new RecordGroupRelation(G(1), G(2), RecordGroupRelationType.Different, 0.2m));
            relations.Add(new RecordGroupRelation(G(1), G(3), RecordGroupRelationType.Similar, 0.9m));

            Assert.Equal(2, relations.Count());
            Assert.Equal(RecordGroupRelationType.Different, relations.GetRelation(G(2), G(1)).RelationType);
            Assert.Equal(2, relations.GetRelationsToGroup(G(1)).Count());

            // After removal by the reversed pair, only the 1–3 relation remains for group 1.
            relations.RemoveRelation(G(2), G(1));
            Assert.Equal(new[] { G(3) }, relations.GetRelationsToGroup(G(1)).Select(r => r.GetRelatedRecordGroup(G(1))));
            Assert.Empty(relations.GetRelationsToGroup(G(2)));

            relations.Add(new RecordGroupRelation(G(2), G(1), RecordGroupRelationType.Similar, 0.4m));
            // Removing 3's relations leaves only the re-added 2–1 relation, with score 0.4.
            relations.RemoveRelationsToGroup(G(3));
            Assert.Equal(new[] { 0.4m }, relations.GetRelationsToGroup(G(1)).Select(r => r.Score));
            Assert.False(relations.Contains(G(3), G(1)));
            // Removing a pair that is absent throws instead of being ignored.
            Assert.Throws<KeyNotFoundException>(() => relations.RemoveRelation(G(1), G(3)));
        }

        [Fact]
        public void ScorerSpreadsLinkScoresAndWeighsMergedRelationsBySize()
        {
            var scorer = new RecordGroupRelationScorer();
            var one = Group(1, 101, 102);
            var two = Group(2, 201);
            var three = Group(3, 301, 302, 303);
            var oneThree = new RecordGroupRelation(G(1), G(3), RecordGroupRelationType.Similar, 0.5m);
            var twoThree = new RecordGroupRelation(G(3), G(2), RecordGroupRelationType.Similar, 0.8m);

            // The link score of 6 is spread over the 2 × 3 record pairs and added to 0.5: 0.5 + 6
            // / 6 = 1.5.
            Assert.Equal(1.5m, scorer.AddLinkScoreToRelationScore(oneThree, one, three, 6m));
            // Merging one and two: one's relation to three weighs 2, two's weighs 1.
            Assert.Equal(0.6m, scorer.GetMergedRelationScore(oneThree, twoThree, one, two));
            Assert.Equal(0.6m, scorer.GetMergedRelationScore(oneThree, twoThree, two, one));
            // Only one of the merging groups is related to three.
            Assert.Equal(0.4m, scorer.GetMergedRelationScore(new RecordGroupRelation(G(3), G(1), RecordGroupRelationType.Similar, 0.6m), two, one));
            // The 0.4 above is (2 × 0.6 + 1 × 0) / 3. The next three calls throw when the relation
            // joins the merging groups themselves, when the same relation is given twice, and when
            // the second relation reaches a different third group.
            Assert.Throws<ArgumentException>(() => scorer.GetMergedRelationScore(oneThree, one, three));
            Assert.Throws<ArgumentException>(() => scorer.GetMergedRelationScore(oneThree, oneThree, one, two));
            Assert.Throws<ArgumentException>(() => scorer.GetMergedRelationScore(oneThree,
                new RecordGroupRelation(G(2), G(4), RecordGroupRelationType.Similar, 0m), one, two));
        }

        /// <summary>
        /// Characters 6–7 of each GUID give the low byte of the number passed to G, so a pair shows
        /// as "11-21 Definite Strong".
        /// </summary>
        private static string Show(IEnumerable<LinkingGuidance> guidance)
        {
            return string.Join(";", guidance.Select(g => g.RecordIDOne.ToString().Substring(6, 2) + "-" + g.RecordIDTwo.ToString().Substring(6, 2) + " " + g.Type + " " + g.Strength));
        }

        [Fact]
        public void ReviewActionsBecomeLinkingGuidanceAndSurviveTheirXmlForm()
        {
            // Group 0x10 holds 0x11 and 0x12, and group 0x20 holds 0x21.
            var groups = new List<RecordGroup> { Group(0x10, 0x11, 0x12), Group(0x20, 0x21) };
            var actions = new ReviewAction[]
            {
                new MergeReviewAction(G(0x10), G(0x20)),
                new MarkDifferentReviewAction(G(0x20), G(0x10)),
                new SplitReviewAction(G(0x10), new[] { G(0x12) }),
            };
            // Serializing through the base-class array and reading it back checks that each
            // derived action keeps its type and IDs.
            var serializer = new XmlSerializer(typeof(ReviewAction[]));
            var writer = new StringWriter();
            serializer.Serialize(writer, actions);
            var readBack = (ReviewAction[])serializer.Deserialize(new StringReader(writer.ToString()));

            foreach (var set in new[] { actions, readBack })
            {
                // A merge pairs every record across the two groups as Definite Strong. Marking
                // different gives NoMatch Weak with the first group's records first. A split gives
                // NoMatch Strong between each remaining member and each split-off record.
                Assert.Equal("11-21 Definite Strong;12-21 Definite Strong", Show(set[0].GetLinkingGuidance(groups)));
                Assert.Equal("21-11 NoMatch Weak;21-12 NoMatch Weak", Show(set[1].GetLinkingGuidance(groups)));
                Assert.Equal("11-12 NoMatch Strong", Show(set[2].GetLinkingGuidance(groups)));
                Assert.Equal(new[] { G(0x10) }, set[2].GetAffectedRecordGroupIDs());
            }
        }

        [Fact]
        public void ReviewActionsRejectGroupsTheyCannotPlace()
        {
            var groups = new List<RecordGroup> { Group(0x10, 0x11), Group(0x20, 0x21) };

            // The constructor refuses two equal group IDs. The object initializer skips that
            // check, so guidance building must refuse them too, and ToList forces the lazy
            // enumeration.
            Assert.Throws<InvalidOperationException>(() => new MergeReviewAction(G(0x10), G(0x10)));
            Assert.Throws<InvalidOperationException>(() => new MergeReviewAction { RecordGroupIDOne = G(0x10), RecordGroupIDTwo = G(0x10) }.GetLinkingGuidance(groups).ToList());
            // Group 0x30 is absent from the list, and 0x21 is not a member of group 0x10.
            Assert.Throws<InvalidOperationException>(() => new MarkDifferentReviewAction(G(0x10), G(0x30)).GetLinkingGuidance(groups).ToList());
            Assert.Throws<InvalidOperationException>(() => new SplitReviewAction(G(0x10), new[] { G(0x21) }).GetLinkingGuidance(groups).ToList());
            // A split with no records yields no guidance.
            Assert.Empty(new SplitReviewAction(G(0x10), new Guid[0]).GetLinkingGuidance(groups));
        }

        [Fact]
        public void BuildsBlindedIdentifiersFromHashedPermutations()
        {
            var hash = new HashAlgorithmHash(new KeylessHashAlgorithmProvider(HashType.Sha256));
            var plain = new[] { new PlainTextPermutation("smith", 1m), new PlainTextPermutation("smyth", 0.123456m), new PlainTextPermutation("smit", 0.5m) };

            // The flag comes from RequiresEncryption("LastName"), which is false according to the
            // last test.
            var permutations = new PermutationBuilder(hash).Build(plain, KnownRecordLinkingIdentifierTypes.RequiresEncryption("LastName"));

            // H is the Base64 text of each hash, kept in input order.
            Assert.Equal(plain.Select(p => Convert.ToBase64String(hash.GetHash(p.Text, false))), permutations.Select(p => p.H));
            var record = new BlindedRecord { RecordID = G(1) };
            record.Identifiers.Add(new BlindedIdentifier { Type = KnownRecordLinkingIdentifierTypes.LastName, Hash = permutations[0].Hash, Permutations = permutations.ToList() });

            var serializer = new XmlSerializer(typeof(BlindedRecord));
            var writer = new StringWriter();
            serializer.Serialize(writer, record);
            var readBack = (BlindedRecord)serializer.Deserialize(new StringReader(writer.ToString()));

            var identifier = readBack.GetIdentifierByType("LastName");
            // Identifier lookup by type is case-sensitive.
            Assert.Null(readBack.GetIdentifierByType("lastname"));
            Assert.Equal(hash.GetHash("smyth", false), identifier.Permutations[1].Hash);
            // After the round trip, 0.123456 comes back as 0.123, so similarities keep three
            // decimals.
            Assert.Equal(new[] { 1m, 0.123m, 0.5m }, identifier.Permutations.Select(p => p.Similarity));
            // The identifier's own hash survives the round trip and equals the first permutation's
            // hash.
            Assert.Equal(permutations[0].Hash, identifier.Hash);
        }

        [Theory]
        [InlineData("00000005", 5)]
        [InlineData("075BCD15", 3456789)]
        [InlineData("80000005", 7483643)]
        [InlineData("80000000", 7483648)]
        public void GroupNumberComesFromTheLastFourIDBytes(string lastFourBytes, int expected)
        {
            // Guid(byte[]) keeps bytes 12–15 in order, so the hex pairs land as written.
            var bytes = new byte[16];
            for (var i = 0; i < 4; i++)
                bytes[12 + i] = Convert.ToByte(lastFourBytes.Substring(2 * i, 2), 16);

            // Read big-endian, 075BCD15 is 123,456,789 and the expected 3,456,789 is its last
            // seven digits. 80000005 is -2,147,483,643 as a signed value, giving 7,483,643.
            // 80000000 is int.MinValue and gives 7,483,648 without overflowing.
            Assert.Equal(expected, new RecordGroup(new Guid(bytes)).GetIDDerivedRecordGroupNumber());
        }

        [Theory]
        [InlineData("ssn", true)]
        [InlineData("LastFourSSN", true)]
        [InlineData("MedicaidID", true)]
        [InlineData("MRN", true)]
        [InlineData("LastName", false)]
        [InlineData("DOB", false)]
        public void OnlyNumberIdentifiersRequireEncryption(string type, bool expected)
        {
            // Lower-case "ssn" still counts, so this check accepts other casings, unlike
            // GetIdentifierByType.
            Assert.Equal(expected, KnownRecordLinkingIdentifierTypes.RequiresEncryption(type));
        }
    }
}
