/*
 * Builds three sample records, standardizes each through OutputFieldGenerator, and turns the
 * standardized fields into blinded identifiers with one SHA-256 pass. Every unordered pair of
 * blinded records is then scored per identifier type by Compare, which matches hashes rather than
 * plain values. The scores feed a rule-based linker with one definite and one possible rule set.
 * Each record then starts in a group of its own inside a RecordGroupGraph, and SimpleRecordGrouper
 * applies the links through a RecordGroupMutator. Every step prints to the console, labelling
 * GUIDs by their first eight characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxlaNo.Configuration;
using IxlaNo.Encryption;
using Spicy.Primitives;
using Spicy.RecordLinking;
using Spicy.RecordLinking.Configuration;
using Spicy.Standardization;

namespace Example
{
    /// <summary>Standardizes, blinds, links and groups three records, printing each step.</summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // The second record differs from the first in case, a trailing space, SSN punctuation
            // and BOB for Robert. The third has a transposed spelling, another birth date and no
            // SSN.
            var records = new Dictionary<Guid, Field[]>
            {
                { Guid.NewGuid(), new[] { new Field("FirstName", "Robert"), new Field("LastName", "Smith"), new Field("DOB", new DateTime(1970, 3, 2)), new Field("SSN", "123-45-6789") } },
                { Guid.NewGuid(), new[] { new Field("FirstName", "BOB"), new Field("LastName", "Smith "), new Field("DOB", new DateTime(1970, 3, 2)), new Field("SSN", "123456789") } },
                { Guid.NewGuid(), new[] { new Field("FirstName", "Robetr"), new Field("LastName", "SMITH"), new Field("DOB", new DateTime(1982, 11, 5)) } }
            };

            var outputFieldGenerator = new OutputFieldGenerator(null);
            // A single hash configuration, so each identifier is hashed once with SHA-256.
            var blindedRecordBuilder = new BlindedRecordBuilder(new[] { new HashConfiguration { Type = HashType.Sha256, Iterations = 1 } });
            var blindedRecords = new List<BlindedRecord>();
            foreach (var record in records)
            {
                var fields = outputFieldGenerator.GenerateOutputFields(record.Value);
                Console.WriteLine("Standardized {0}: {1}", Short(record.Key), string.Join(", ", fields.Select(f => f.Name + "=" + f.Value)));
                var blindedRecord = blindedRecordBuilder.BuildBlindedRecord(record.Key, fields);
                // Prints the first four hash bytes as hex, and how many permutation hashes travel
                // with each identifier.
                Console.WriteLine("Blinded      {0}: {1}", Short(record.Key), string.Join(", ", blindedRecord.Identifiers.Select(i => string.Format("{0} {1}... +{2} permutations", i.Type, BitConverter.ToString(i.Hash, 0, 4), i.Permutations.Count))));
                blindedRecords.Add(blindedRecord);
            }

            var similarities = new List<RecordPairSimilarity>();
            // Taking j > i scores each unordered pair once: three records give the pairs 0-1, 0-2
            // and 1-2.
            for (var i = 0; i < blindedRecords.Count; i++)
                for (var j = i + 1; j < blindedRecords.Count; j++)
                {
                    var similarity = new RecordPairSimilarity(blindedRecords[i].RecordID, blindedRecords[j].RecordID);
                    // Only identifier types present on record i are scored. If GetIdentifierByType
                    // yields null for record j, Compare returns the missing-identifier score.
                    foreach (var identifier in blindedRecords[i].Identifiers)
                        similarity.SetScore(identifier.Type, Compare(identifier, blindedRecords[j].GetIdentifierByType(identifier.Type)));
                    Console.WriteLine("Compared     {0} - {1}: {2}", Short(similarity.RecordIDOne), Short(similarity.RecordIDTwo), string.Join(", ", blindedRecords[i].Identifiers.Select(x => x.Type + " " + similarity.GetScore(x.Type).ToString("0.00"))));
                    similarities.Add(similarity);
                }

            // The definite rule set needs SSN, DOB and LastName all at clause score 1. The
            // possible set asks for LastName 0.9 and FirstName 0.5.
            var linker = new RuleBasedRecordLinker(new LinkingRuleConfiguration
            {
                DefiniteLinkRules = new[] { RuleSet("Definite", "SSN", 1m, "DOB", 1m, "LastName", 1m) },
                PossibleLinkRules = new[] { RuleSet("Possible", "LastName", 0.9m, "FirstName", 0.5m) }
            });
            var links = linker.GetRecordLinks(similarities);
            foreach (var link in links)
                Console.WriteLine("Linked       {0} - {1}: {2}, score {3:0.00}, rule {4}", Short(link.RecordIDOne), Short(link.RecordIDTwo), link.LinkType, link.LinkScore.Score, link.Comment);

            // Each record begins alone in a group with a fresh ID, so the grouper has one group
            // per record to merge or relate.
            var graph = new RecordGroupGraph();
            foreach (var recordID in records.Keys)
                graph.InsertRecordGroup(new RecordGroup(Guid.NewGuid()) { Members = { new Record { ID = recordID } } });
            new SimpleRecordGrouper().GroupRecord(links, new RecordGroupMutator(graph));
            foreach (var group in graph.RecordGroups)
                Console.WriteLine("Grouped      {0}: {1}; similar to {2}", Short(group.ID.Value), string.Join(", ", group.GetRecordIDs().Select(Short)), string.Join(", ", graph.GetSimilarRecordGroups(group.ID.Value).Select(g => Short(g.ID.Value))));
        }

        // The best similarity at which a hash of one identifier (exact or a permutation) meets a hash
        // of the other; -1 when none meet, 0 when either record lacks the identifier.
        private static decimal Compare(BlindedIdentifier one, BlindedIdentifier two)
        {
            if (one == null || two == null)
                return SimilarityScores.MissingIdentifier;
            // The exact hash joins the permutations with similarity 1, so one lookup keyed on the
            // base64 text of the hash bytes covers both. A lookup is used because several entries
            // may share a hash.
            var hashesTwo = two.Permutations.Concat(new[] { new Permutation(two.Hash, 1m) }).ToLookup(p => Convert.ToBase64String(p.Hash), p => p.Similarity);
            // A matching pair scores the lower of its two similarities. For example, a 0.8
            // permutation on one side meeting the exact hash on the other gives 0.8.
            var scores = one.Permutations.Concat(new[] { new Permutation(one.Hash, 1m) }).SelectMany(p => hashesTwo[Convert.ToBase64String(p.Hash)].Select(s => Math.Min(s, p.Similarity)));
            // With no matching hash the sequence is empty, and the default makes Max return full
            // disagreement instead of throwing.
            return scores.DefaultIfEmpty(SimilarityScores.FullDisagreement).Max();
        }

        /// <summary>
        /// The first eight characters of the GUID's string form, that is its first hex group.
        /// </summary>
        private static string Short(Guid id) => id.ToString().Substring(0, 8);

        /// <summary>
        /// Arguments alternate an identifier name and its score. Scores must be decimal literals
        /// such as 1m, because unboxing a boxed int to decimal throws. The result holds one rule,
        /// named Rule1.
        /// </summary>
        private static LinkingRuleSet RuleSet(string id, params object[] clauses)
        {
            var ruleClauses = new List<LinkingRuleClause>();
            for (var i = 0; i < clauses.Length; i += 2)
                ruleClauses.Add(new LinkingRuleClause { Identifier = (string)clauses[i], Score = (decimal)clauses[i + 1] });
            return new LinkingRuleSet { ID = id, Rules = new[] { new LinkingRule { ID = "Rule1", RuleClauses = ruleClauses.ToArray() } } };
        }
    }
}
