/*
 * Tests rule-based record linking and record grouping. The linker tests deserialize a
 * LinkingRuleConfiguration from XML and build a RuleBasedRecordLinker with compiled rule sets
 * switched on and off. They check which pairs link, by which set and rule, with what score, and
 * what errors invalid configurations raise. The grouping tests start from a graph of ten
 * single-record groups and exercise SimpleRecordGrouper, RecordGroupMutator and
 * RecordGroupMutationsBuilder: which groups merge or stay apart, which relations and deletions are
 * reported, and how person merges and splits coalesce across batches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using IxlaNo.Configuration;
using Spicy.Primitives;
using Spicy.RecordLinking;
using Spicy.RecordLinking.Configuration;
using Xunit;

namespace Tests
{
    public class RuleBasedRecordLinkerTests
    {
        /// <summary>
        /// A clause's Score is the value a pair must reach for that identifier, as the pairs below
        /// show: SSN 0.845 misses 0.849, LastName -0.5 meets -0.5 but -0.6 does not, and Gender
        /// with ComparisonType Equal needs exactly 1. P1's source list has blanks and an empty
        /// entry, yet ClinicB still matches.
        /// </summary>
        private const string RulesXml =
            "<LinkingRuleConfiguration>" +
            "<DefiniteLinkRules><LinkingRuleSet ID='D1'>" +
            "<Rule ID='SsnDob'><Clause Identifier='SSN' Score='0.849'/><Clause Identifier='DOB' Score='1'/></Rule>" +
            "</LinkingRuleSet></DefiniteLinkRules>" +
            "<PossibleLinkRules>" +
            "<LinkingRuleSet ID='P1' ApplicableDataSources=' ClinicA, ,ClinicB'>" +
            "<Rule ID='Names'><Clause Identifier='FirstName' Score='0.7'/><Clause Identifier='LastName' Score='-0.5'/><Clause Identifier='Gender' Score='1' ComparisonType='Equal'/></Rule>" +
            "</LinkingRuleSet>" +
            "<LinkingRuleSet ID='P2'>" +
            "<Rule ID='Address'><Clause Identifier='AddressScore' Score='0.84'/><Clause Identifier='MinAddressPhoneScore' Score='0.84'/></Rule>" +
            "</LinkingRuleSet>" +
            "</PossibleLinkRules>" +
            "</LinkingRuleConfiguration>";

        private static LinkingRuleConfiguration Rules(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (LinkingRuleConfiguration)new XmlSerializer(typeof(LinkingRuleConfiguration)).Deserialize(reader);
            }
        }

        private static RecordPairSimilarity Pair(string sourceTwo, params object[] scores)
        {
            // Record one always comes from ClinicA, so only the second source varies between
            // pairs.
            var pair = new RecordPairSimilarity(Guid.NewGuid(), "ClinicA", Guid.NewGuid(), sourceTwo);
            // Scores come as alternating identifier and value arguments; Convert.ToDecimal accepts
            // both the int and the double literals.
            for (var i = 0; i < scores.Length; i += 2)
            {
                pair.SetScore((string)scores[i], Convert.ToDecimal(scores[i + 1]));
            }
            return pair;
        }

        // The compiled and the interpreted rule sets give the same links (scores such as 0.845 and
        // -0.6 used to pass only the compiled, integer-truncated comparisons).
        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void LinksPairsByTheFirstMatchingRuleDefiniteBeforePossible(string disableCompiledRuleSets)
        {
            RuleBasedRecordLinker linker;
            // Only construction runs under the chosen setting; it is set back to "false" before
            // any pairs are linked.
            ConfigurationStore.Instance.AppSettings["DisableCompiledRuleSets"] = disableCompiledRuleSets;
            try
            {
                linker = new RuleBasedRecordLinker(Rules(RulesXml));
            }
            finally
            {
                ConfigurationStore.Instance.AppSettings["DisableCompiledRuleSets"] = "false";
            }

            // Expected outcomes by index: 0 is definite; 1 misses the SSN threshold and falls
            // through to P1; 2 fails LastName at -0.6; 3 comes from ClinicC, which is outside P1;
            // 4 fails the Equal gender check; 5 links by address; 6 has phone 0.5, so
            // MinAddressPhoneScore is 0.5; 7 links through the name swap.
            var pairs = new[]
            {
                Pair("ClinicB", "SSN", 1, "DOB", 1, "FirstName", 1, "LastName", 1, "Gender", 1),
                Pair("ClinicB", "SSN", 0.845, "DOB", 1, "FirstName", 0.8, "LastName", -0.5, "Gender", 1),
                Pair("ClinicB", "FirstName", 0.8, "LastName", -0.6, "Gender", 1),
                Pair("ClinicC", "FirstName", 0.8, "LastName", -0.5, "Gender", 1),
                Pair("ClinicB", "FirstName", 1, "LastName", 1, "Gender", 0.9),
                // Street 0.6 * 1 + 0.4 * 0.5 = 0.8, address 0.8 * 0.8 + 0.15 + 0.05 = 0.84; the phone is higher.
                Pair("ClinicB", "StreetNumber", 1, "StreetName", 0.5, "City", 1, "State", 1, "PhoneNumber", 0.9),
                Pair("ClinicB", "StreetNumber", 1, "StreetName", 0.5, "City", 1, "State", 1, "PhoneNumber", 0.5),
                // Swapped first and last names count as 0.85 each.
                Pair("ClinicB", "FirstName", -1, "LastName", -1, "FirstNameLastNameSwap", 1, "Gender", 1),
            };

            var links = linker.GetRecordLinks(pairs);

            // Links keep the order of their pairs, and each link's Comment names the set and rule
            // that matched as SetID.RuleID.
            Assert.Equal(new[] { pairs[0], pairs[1], pairs[5], pairs[7] }.Select(p => p.RecordIDOne), links.Select(l => l.RecordIDOne));
            Assert.Equal(new[] { LinkType.Definite, LinkType.Possible, LinkType.Possible, LinkType.Possible }, links.Select(l => l.LinkType).ToArray());
            Assert.Equal(new[] { "D1.SsnDob", "P1.Names", "P2.Address", "P1.Names" }, links.Select(l => l.Comment));
            // DefaultLinkScorer maps weighted agreement (32 at best, -24 at worst) onto 0..1.
            Assert.Equal((9 + 2 + 1.5M + 1.5M + 24) / 56, links[0].LinkScore.Score);
            // Worked: the first link has 9 + 2 + 1.5 + 1.5 = 14, and (14 + 24) / 56 ≈ 0.679. Here
            // SSN 0.845 × 9 = 7.605, DOB 2, FirstName 0.8 × 1.5 = 1.2 and LastName -0.5 × 3.5 =
            // -1.75 sum to 9.055. The expected values show that a negative LastName weighs 3.5
            // where a positive one weighs 1.5.
            Assert.Equal((0.845M * 9 + 2 + 0.8M * 1.5M - 0.5M * 3.5M + 24) / 56, links[1].LinkScore.Score);
            // The address 0.84 and the phone 0.9 weigh 5 each: 4.2 + 4.5 + 24 = 32.7, over 56.
            Assert.Equal((0.84M * 5 + 0.9M * 5 + 24) / 56, links[2].LinkScore.Score);
            Assert.Equal(0M, links[0].LinkScore.Threshold);
        }

        /// <summary>
        /// Set IDs are compared without regard to case across the definite and possible lists, and
        /// rule IDs within a set. Identifiers must be known names. A missing PossibleLinkRules
        /// element leaves a null list, which fails with the ArgumentNullException message.
        /// ThrowsAny is used because the exception types differ.
        /// </summary>
        [Theory]
        [InlineData("<DefiniteLinkRules><LinkingRuleSet ID='D1'><Rule ID='R'><Clause Identifier='SSN' Score='1'/></Rule></LinkingRuleSet></DefiniteLinkRules><PossibleLinkRules><LinkingRuleSet ID='d1'><Rule ID='R'><Clause Identifier='SSN' Score='1'/></Rule></LinkingRuleSet></PossibleLinkRules>", "more than one LinkingRuleSet with with ID 'd1'")]
        [InlineData("<DefiniteLinkRules><LinkingRuleSet ID=''/></DefiniteLinkRules><PossibleLinkRules/>", "A LinkingRuleSet with a blank ID")]
        [InlineData("<DefiniteLinkRules><LinkingRuleSet ID='D1'><Rule ID='R'><Clause Identifier='SSN' Score='1'/></Rule><Rule ID='r'><Clause Identifier='SSN' Score='1'/></Rule></LinkingRuleSet></DefiniteLinkRules><PossibleLinkRules/>", "more than one LinkingRule with with ID 'r' in RuleSet 'D1'")]
        [InlineData("<DefiniteLinkRules><LinkingRuleSet ID='D1'><Rule ID='R'><Clause Identifier='ShoeSize' Score='1'/></Rule></LinkingRuleSet></DefiniteLinkRules><PossibleLinkRules/>", "unknown identifier 'ShoeSize'")]
        [InlineData("<DefiniteLinkRules/>", "Value cannot be null")]
        public void InvalidRuleConfigurationsFailConstruction(string body, string message)
        {
            var error = Assert.ThrowsAny<Exception>(() => new RuleBasedRecordLinker(Rules("<LinkingRuleConfiguration>" + body + "</LinkingRuleConfiguration>")));
            Assert.Contains(message, error.Message);
        }
    }

    public class RecordGroupingTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts from a fresh graph.
        /// </summary>
        private readonly RecordGroupGraph _graph = new RecordGroupGraph();
        private readonly Guid[] _records = Enumerable.Range(0, 10).Select(i => Guid.NewGuid()).ToArray();
        private readonly Guid[] _groups = Enumerable.Range(0, 10).Select(i => Guid.NewGuid()).ToArray();
        private readonly Guid[] _persons = Enumerable.Range(0, 10).Select(i => Guid.NewGuid()).ToArray();

        public RecordGroupingTests()
        {
            // Group i holds record i; the first three groups have persons.
            for (var i = 0; i < 10; i++)
            {
                var group = new RecordGroup(_groups[i]) { PersonID = i < 3 ? _persons[i] : (Guid?)null };
                group.Members.Add(new Spicy.Primitives.Record { ID = _records[i] });
                _graph.InsertRecordGroup(group);
            }
            // Groups 6 and 7 are already marked different in the graph before any run.
            _graph.InsertRecordGroupRelation(new RecordGroupRelation(_groups[6], _groups[7], RecordGroupRelationType.Different, 0));
        }

        private SystemLink System(int one, int two, LinkType type, decimal score = 0.8M)
        {
            // The link score defaults to 0.8 over a threshold of 0.
            return new SystemLink(null, _records[one], _records[two], new LinkScore(score, 0), type);
        }

        private ManualReviewLink Manual(int one, int two, LinkType type)
        {
            // Manual links carry strong guidance, and the grouper treats them as strong links,
            // unlike the system links.
            return new ManualReviewLink(_records[one], _records[two], type, LinkingGuidanceStrength.Strong, DateTime.UtcNow, Guid.Empty, null);
        }

        private Guid GroupOf(int record)
        {
            return _graph.GetRecordGroupByRecordID(_records[record]).ID.Value;
        }

        [Fact]
        public void GroupsRecordsFromLinksAndCollectsTheMutations()
        {
            var links = new IPairwiseLink[]
            {
                System(2, 1, LinkType.Definite),
                Manual(0, 1, LinkType.Definite),
                System(3, 4, LinkType.NoMatch),
                System(3, 4, LinkType.Definite),
                Manual(6, 7, LinkType.Definite),
                Manual(8, 9, LinkType.NoMatch),
                Manual(8, 9, LinkType.Definite),
                System(4, 2, LinkType.Possible),
                new SystemLink(null, _records[5], Guid.NewGuid(), new LinkScore(1, 0), LinkType.Definite),
            };

            var mutations = new SimpleRecordGrouper().GroupRecord(links, _graph, true);

            // Strong links go first: 0+1 merge, then the weak 2+1 joins them; a strong link overrides
            // an earlier "different" (6, 7) but not one made in this run (8, 9); a weak one never does (3, 4).
            var merged = GroupOf(0);
            Assert.Equal(merged, GroupOf(2));
            Assert.Equal(GroupOf(6), GroupOf(7));
            Assert.NotEqual(GroupOf(3), GroupOf(4));
            Assert.NotEqual(GroupOf(8), GroupOf(9));

            Assert.Equal(_records.Take(3).OrderBy(r => r), _graph.GetRecordGroup(merged).Members.Select(m => m.ID.Value).OrderBy(r => r));
            Assert.Equal(new[] { merged, GroupOf(6) }.OrderBy(g => g), mutations.Mutations.RecordGroups.Select(g => g.ID.Value).OrderBy(g => g));
            // Six deletions: the five original groups 0, 1, 2, 6 and 7, plus one group that is
            // neither an original nor a final one, left over between the merges.
            Assert.Equal(6, mutations.DeletedRecordGroups.Count);
            Assert.DoesNotContain(merged, mutations.DeletedRecordGroups);
            Assert.Equal(new[] { _groups[0], _groups[1], _groups[2], _groups[6], _groups[7] }.OrderBy(g => g), mutations.DeletedRecordGroups.Intersect(_groups).OrderBy(g => g));

            var relations = mutations.Mutations.RecordGroupRelations;
            // Three relations: different for 3 and 4 from the NoMatch, different for 8 and 9, and
            // similar between the merged group and group 4 from the Possible link.
            Assert.Equal(3, relations.Count);
            Assert.Equal(RecordGroupRelationType.Different, relations.Single(r => r.ContainsRecordGroup(_groups[3]) && r.ContainsRecordGroup(_groups[4])).RelationType);
            Assert.Equal(RecordGroupRelationType.Different, relations.Single(r => r.ContainsRecordGroup(_groups[8])).RelationType);
            var similar = relations.Single(r => r.ContainsRecordGroup(merged));
            Assert.Equal(RecordGroupRelationType.Similar, similar.RelationType);
            Assert.Equal(_groups[4], similar.GetRelatedRecordGroup(merged));

            // The two person merges (0+1, then with 2) coalesce into one; the ties go to group two.
            var personMerge = mutations.Mutations.MpiMerges.Single();
            Assert.Equal(_persons[1], personMerge.ResultingPersonID);
            Assert.Equal(_persons.Take(3).OrderBy(p => p), personMerge.MergedPersonIDs.Distinct().OrderBy(p => p));
            Assert.Equal(_persons[1], _graph.GetRecordGroup(merged).PersonID);
        }

        [Fact]
        public void AMergeOfTwoEarlierMergesCoalescesIntoOneMerge()
        {
            // Giving group 3 a person turns 2+3 into a person merge as well.
            _graph.GetRecordGroup(_groups[3]).PersonID = _persons[3];

            // 0+5 merges no persons, 0+1 merges persons 0 and 1, and 2+3 merges persons 2 and 3.
            // Then 1+3 joins those two results, which must end as a single merge of persons 0 to
            // 3.
            var mutations = new SimpleRecordGrouper().GroupRecord(new IPairwiseLink[] { System(0, 5, LinkType.Definite), System(0, 1, LinkType.Definite), System(2, 3, LinkType.Definite), System(1, 3, LinkType.Definite) }, _graph, true);

            Assert.Equal(_persons.Take(4).OrderBy(p => p), mutations.Mutations.MpiMerges.Single().MergedPersonIDs.Distinct().OrderBy(p => p));
        }

        [Fact]
        public void MergedGroupsKeepTheirRelationsDifferentBeforeSimilar()
        {
            var mutator = new RecordGroupMutator(_graph);
            mutator.MarkSimilar(_groups[3], _groups[4], 0.8M);
            // A second mark on the same pair adds to the first: 0.8 + 0.4 = 1.2.
            mutator.MarkSimilar(_groups[3], _groups[4], 0.4M);
            mutator.MarkSimilar(_groups[5], _groups[4], 0.6M);
            mutator.MarkSimilar(_groups[0], _groups[2], 0.5M);
            mutator.MarkDifferent(_groups[1], _groups[2]);
            mutator.MarkDifferent(_groups[8], _groups[9]);

            // Similar scores add up per record pair and average by group size when groups merge.
            var threeAndFive = mutator.Merge(_groups[3], _groups[5]);
            var relation = _graph.GetRecordGroupRelation(threeAndFive, _groups[4]);
            Assert.Equal(RecordGroupRelationType.Similar, relation.RelationType);
            // Merging 3 and 5 adds their scores towards 4, 1.2 + 0.6 = 1.8, and divides by the
            // merged size of 2, giving 0.9.
            Assert.Equal((1.2M + 0.6M) / 2, relation.Score);

            // A "different" mark wins over a similar one and follows the merged group.
            Assert.True(mutator.AreMarkedDifferent(mutator.Merge(_groups[0], _groups[1]), _groups[2]));
            var nineAndSeven = mutator.Merge(_groups[9], _groups[7]);
            Assert.True(mutator.AreMarkedDifferent(_groups[8], nineAndSeven));
            // The different mark between 8 and 9 moves to the group made from 9 and 7 and still
            // counts as made in this mutation.
            Assert.True(mutator.WasMarkedDifferentInCurrentMutation(_groups[8], nineAndSeven));

            // Breakup removes the merged group, puts records 3 and 5 back into separate groups,
            // and drops the group from the pending mutations.
            mutator.Breakup(threeAndFive);
            Assert.False(_graph.ContainsRecordGroup(threeAndFive));
            Assert.NotEqual(GroupOf(3), GroupOf(5));
            Assert.DoesNotContain(threeAndFive, mutator.GetRecordGroupMutations().Mutations.RecordGroups.Select(g => g.ID.Value));
        }

        private static BriRecordGroupMutations Merge(Guid result, params Guid[] merged)
        {
            var mutations = new BriRecordGroupMutations();
            // Builds a batch holding one merge with the given result person; Split below does the
            // same for a split.
            mutations.Mutations.MpiMerges.Add(new MpiMerge { ResultingPersonID = result, MergedPersonIDs = merged.ToList() });
            return mutations;
        }

        private static BriRecordGroupMutations Split(Guid expired, params Guid[] created)
        {
            var mutations = new BriRecordGroupMutations();
            mutations.Mutations.MpiSplits.Add(new MpiSplit { ExpiredPeronID = expired, NewPersonIDs = created.ToList() });
            return mutations;
        }

        [Fact]
        public void ARecordDeletedFromItsGroupIsReportedAsDeleted()
        {
            var kept = new Spicy.Primitives.Record { ID = Guid.NewGuid() };
            var deleted = new Spicy.Primitives.Record { ID = Guid.NewGuid() };
            var grouped = new BriRecordGroupMutations();
            grouped.Mutations.RecordGroups.Add(new RecordGroup(Guid.NewGuid()) { Members = { kept, deleted } });
            var deletion = new BriRecordGroupMutations();
            deletion.Mutations.DeletedRecords.Add(deleted);
            var builder = new RecordGroupMutationsBuilder();
            builder.AddRecordGroupMutations(grouped);
            // The deletion arrives after the grouping that contains the record.
            builder.AddRecordGroupMutations(deletion);

            var result = builder.GetRecordGroupMutations().Mutations;
            Assert.Equal(new[] { deleted.ID }, result.DeletedRecords.Select(r => r.ID));
            // The deleted record is removed from the group's members as well as being reported.
            Assert.Equal(new[] { kept.ID }, result.RecordGroups.Single().Members.Select(r => r.ID));
        }

        // A+B->C, X+D->E and C+F->X chain into one A+B+D+F->E, in any arrival order; splits chain
        // the other way round.
        [Theory]
        [InlineData(0, 1, 2)]
        [InlineData(2, 0, 1)]
        [InlineData(1, 2, 0)]
        public void ChainedBatchesCoalesceSoEachPersonIsInOneMerge(int first, int second, int third)
        {
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), d = Guid.NewGuid(), e = Guid.NewGuid(), f = Guid.NewGuid(), x = Guid.NewGuid();
            // C, made by the first merge, feeds the third merge, whose result X feeds the second,
            // so C and X drop out and E remains.
            var merges = new[] { Merge(c, a, b), Merge(e, x, d), Merge(x, c, f) };
            var splits = new[] { Split(c, a, b), Split(e, x, d), Split(x, c, f) };
            var builder = new RecordGroupMutationsBuilder();
            // Each batch adds its merge and then its split; the three cases are rotations of the
            // batch order.
            foreach (var i in new[] { first, second, third })
            {
                builder.AddRecordGroupMutations(merges[i]);
                builder.AddRecordGroupMutations(splits[i]);
            }

            var result = builder.GetRecordGroupMutations().Mutations;
            // Splits follow the same chain backwards: E splits into X and D, X into C and F, and C
            // into A and B, ending as one split of E into A, B, D and F.
            var merge = result.MpiMerges.Single();
            Assert.Equal(e, merge.ResultingPersonID);
            Assert.Equal(new[] { a, b, d, f }.OrderBy(p => p), merge.MergedPersonIDs.OrderBy(p => p));
            var split = result.MpiSplits.Single();
            Assert.Equal(e, split.ExpiredPeronID);
            Assert.Equal(new[] { a, b, d, f }.OrderBy(p => p), split.NewPersonIDs.OrderBy(p => p));
        }
    }
}
