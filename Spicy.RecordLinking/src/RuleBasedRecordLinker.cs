/*
 * Links record pairs by validating a rule configuration, wrapping each rule set in a rule-based
 * strategy, and delegating to an incremental linker that tries definite sets before possible ones.
 * Before linking, derived macro scores are written into each pair: an address score, the lower and
 * higher of the address and phone scores, and adjusted name scores when names look swapped. Rule
 * clauses can then test these macros like ordinary identifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Spicy.Primitives;
using Spicy.RecordLinking.Configuration;

namespace Spicy.RecordLinking
{
    public class RuleBasedRecordLinker : IRecordLinker
    {
        /// <summary>
        /// Array offsets of the identifiers and macros that this class reads or writes. They are
        /// resolved once, so per-pair work avoids name lookups.
        /// </summary>
        private static readonly int _firstNameIndex;
        private static readonly int _lastNameIndex;
        private static readonly int _middleNameIndex;
        private static readonly int _firstNameLastNameSwapIndex;
        private static readonly int _firstNameMiddleNameSwapIndex;
        private static readonly int _streetNumberIndex;
        private static readonly int _streetNameIndex;
        private static readonly int _POBoxNumberIndex;
        private static readonly int _unitNumberIndex;
        private static readonly int _cityIndex;
        private static readonly int _stateIndex;
        private static readonly int _phoneNumberIndex;
        private static readonly int _addressScoreIndex;
        private static readonly int _minAddressPhoneScoreIndex;
        private static readonly int _maxAddressPhoneScoreIndex;

        private readonly IncrementalRecordLinker _incrementalRecordLinker;

        static RuleBasedRecordLinker()
        {
            _firstNameIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.FirstName];
            _lastNameIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.LastName];
            _middleNameIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.MiddleName];
            _firstNameLastNameSwapIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.FirstNameLastNameSwap];
            _firstNameMiddleNameSwapIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.FirstNameMiddleNameSwap];
            _streetNumberIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.StreetNumber];
            _streetNameIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.StreetName];
            _POBoxNumberIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.POBoxNumber];
            _unitNumberIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.UnitNumber];
            _cityIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.City];
            _stateIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.State];
            _phoneNumberIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingIdentifierTypes.PhoneNumber];
            _addressScoreIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingMacros.AddressScore];
            _minAddressPhoneScoreIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingMacros.MinAddressPhoneScore];
            _maxAddressPhoneScoreIndex = RecordPairSimilarity.AllIdentifierTypes[KnownRecordLinkingMacros.MaxAddressPhoneScore];
        }

        public RuleBasedRecordLinker(LinkingRuleConfiguration config)
        {
            // Validation runs before any strategy is built, so a bad configuration throws before
            // any rules are compiled.
            EnsureValidConfig(config);
            
            // One scorer instance is shared by every strategy.
            var scorer = new DefaultLinkScorer();
            var definiteLinkRules = config.DefiniteLinkRules.Select(r => new RuleBasedLinkingStrategy(r, scorer)).ToArray();
            var possibleLinkRules = config.PossibleLinkRules.Select(r => new RuleBasedLinkingStrategy(r, scorer)).ToArray();

            _incrementalRecordLinker = new IncrementalRecordLinker(definiteLinkRules, possibleLinkRules);
        }

        public List<SystemLink> GetRecordLinks(IEnumerable<RecordPairSimilarity> recordPairSimilarities)
        {
            // Macros are written into each pair object first, so the strategies see them when the
            // same sequence is passed on.
            foreach (var rps in recordPairSimilarities)
                CalculateMacros(rps);
            return _incrementalRecordLinker.GetRecordLinks(recordPairSimilarities);
        }

        private void EnsureValidConfig(LinkingRuleConfiguration config)
        {
            var ruleSetIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Rule set IDs must be unique across the definite and possible lists together,
            // ignoring case. They also form the first part of each link comment.
            foreach (var ruleSet in config.DefiniteLinkRules.Concat(config.PossibleLinkRules))
            {
                if (string.IsNullOrEmpty(ruleSet.ID))
                    throw new Exception("A LinkingRuleSet with a blank ID was found");
                if (ruleSetIDs.Contains(ruleSet.ID))
                    throw new Exception(string.Format("There is more than one LinkingRuleSet with with ID '{0}'", ruleSet.ID));
                ruleSetIDs.Add(ruleSet.ID);

                // Rule IDs need only be unique within their own rule set, again ignoring case.
                var ruleIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var rule in ruleSet.Rules)
                {
                    if (string.IsNullOrEmpty(rule.ID))
                        throw new Exception(string.Format("A LinkingRule with a blank ID was found in RuleSet '{0}'", ruleSet.ID));
                    if (ruleIDs.Contains(rule.ID))
                        throw new Exception(string.Format("There is more than one LinkingRule with with ID '{0}' in RuleSet '{1}'", rule.ID, ruleSet.ID));
                    ruleIDs.Add(rule.ID);

                    // Every clause identifier must be a known identifier or macro name, compared
                    // without regard to case.
                    foreach (var clause in rule.RuleClauses)
                        if (!RecordPairSimilarity.AllIdentifierTypes.ContainsKey(clause.Identifier))
                            throw new Exception(string.Format("A clause in rule '{0}.{1}' uses an unknown identifier '{2}'", ruleSet.ID, rule.ID, clause.Identifier));
                }
            }
        }

        private void CalculateMacros(RecordPairSimilarity rps)
        {
            // Order matters here: the address-phone step reads the address score written by the
            // step before it.
            SetAddressScore(rps);
            SetAddressPhoneScores(rps);
            SetSwapScores(rps);
        }

        private static void SetAddressScore(RecordPairSimilarity rps)
        {
            var streetNumberScore = rps.GetScore(_streetNumberIndex);
            var streetNameScore = rps.GetScore(_streetNameIndex);
            var poBox = rps.GetScore(_POBoxNumberIndex);
            var unit = rps.GetScore(_unitNumberIndex);

            var city = rps.GetScore(_cityIndex);
            var state = rps.GetScore(_stateIndex);

            decimal streetScore;
            // A nonzero PO box score, whether positive or negative, replaces the street family
            // score entirely. A zero score counts as missing.
            if (poBox != 0.0M)
            {
                streetScore = poBox;
            }
            else
            {
                // Example: a street number score of 1 and a street name score of 0.5 give 0.6 +
                // 0.2 = 0.8.
                streetScore = 0.6M * streetNumberScore + 0.4M * streetNameScore; // street family, i.e., streetname + streetnumber
                if (unit != 0.0M)
                {
                    // With a unit score of 1, that example becomes 0.5 + 0.4 = 0.9.
                    streetScore = unit * 0.5M + streetScore * 0.5M;
                }
            }

            // The weights sum to 1, so inputs in [-1, 1] keep the result in that range. For
            // example, street 0.8, city 1 and state 1 give 0.64 + 0.15 + 0.05 = 0.84.
            var addressScore = streetScore * 0.8M + city * 0.15M + state * 0.05M;
            rps.SetScore(_addressScoreIndex, addressScore);

        }

        private static void SetAddressPhoneScores(RecordPairSimilarity rps)
        {
            var addressScore = rps.GetScore(_addressScoreIndex);
            var phoneScore = rps.GetScore(_phoneNumberIndex);

            // Example: address 0.84 and phone -1 give a minimum of -1 and a maximum of 0.84. A
            // rule can then require both scores (the minimum) or either score (the maximum) to
            // reach a value.
            var lowerScore = Math.Min(addressScore, phoneScore);
            var higherScore = Math.Max(addressScore, phoneScore);

            rps.SetScore(_minAddressPhoneScoreIndex, lowerScore);
            rps.SetScore(_maxAddressPhoneScoreIndex, higherScore);
        }

        private static void SetSwapScores(RecordPairSimilarity rps)
        {
            var firstName = rps.GetScore(_firstNameIndex);
            var lastName = rps.GetScore(_lastNameIndex);
            var middleName = rps.GetScore(_middleNameIndex);
            var firstLastSwap = rps.GetScore(_firstNameLastNameSwapIndex);
            var firstMiddleSwap = rps.GetScore(_firstNameMiddleNameSwapIndex);

            // When first and last names both disagree but agree crosswise, both scores are
            // replaced by 85% of the swap score. A swap score of 1 gives 0.85.
            if (firstName < 0 && lastName < 0 && firstLastSwap > 0)
            {
                rps.SetScore(_firstNameIndex, 0.85M * firstLastSwap);
                rps.SetScore(_lastNameIndex, 0.85M * firstLastSwap);
            }

            // This test uses the values read before the first block, so both blocks can fire. In
            // that case the first name ends at 95% of the first-middle swap score.
            if (firstName < 0 && middleName < 0 && firstMiddleSwap > 0)
            {
                rps.SetScore(_firstNameIndex, 0.95M * firstMiddleSwap);
                rps.SetScore(_middleNameIndex, 0.95M * firstMiddleSwap);
            }
        }

    }
}
