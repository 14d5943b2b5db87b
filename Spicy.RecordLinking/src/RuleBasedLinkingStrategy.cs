/*
 * Decides whether one scored record pair matches a rule set and, if so, scores it. At construction
 * the rules become one function that returns the ID of the first rule whose clauses all pass, or
 * an empty string when none pass. That function is a compiled expression tree unless the
 * DisableCompiledRuleSets app setting parses as true, in which case it is a loop over the rules.
 * GetResult filters by data source, calls the function, then asks the shared scorer for the score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using IxlaNo.Configuration;
using IxlaNo.EnumerableExtensions;
using Spicy.Primitives;
using Spicy.RecordLinking.Configuration;

namespace Spicy.RecordLinking
{
    public class RuleBasedLinkingStrategy : ILinkingStrategy
    {
        private readonly Func<RecordPairSimilarity, string> _compiledRuleSet;
        private readonly HashSet<string> _applicableDataSources = new HashSet<string>();
        private LinkingRuleSet _ruleSet;
        private ILinkScorer _scorer;

        public RuleBasedLinkingStrategy(LinkingRuleSet ruleSet, ILinkScorer scorer)
        {
            _ruleSet = ruleSet;
            _scorer = scorer;

            UnpackDataSources(ruleSet.ApplicableDataSources);

            bool disableCompiledRuleSets;
            // A missing or non-boolean setting fails to parse and leaves the flag false, so
            // compilation is the default.
            bool.TryParse(ConfigurationStore.Instance.AppSettings["DisableCompiledRuleSets"], out disableCompiledRuleSets);
            if (disableCompiledRuleSets)
            {
                // Interpreted fallback: compares the same decimal scores as the compiled path, so
                // both give the same links.
                _compiledRuleSet = rps =>
                {
                    foreach (var rule in _ruleSet.Rules)
                        if (RulePasses(rule, rps)) return rule.ID;
                    return string.Empty;
                };
            }
            else
                _compiledRuleSet = CompileRuleSet(_ruleSet);
        }

        public LinkingResult GetResult(RecordPairSimilarity recordPairSimilarity)
        {
            if (RulesApplyToDataSources(recordPairSimilarity.RecordOneDataSource, recordPairSimilarity.RecordTwoDataSource))
            {
                var ruleID = _compiledRuleSet(recordPairSimilarity);
                // The comment names the winning rule as the rule set ID and the rule ID joined by
                // a dot: set "Definite1" with rule "R2" gives "Definite1.R2". The score comes from
                // the scorer, not from the rule.
                if (!string.IsNullOrEmpty(ruleID))
                    return new LinkingResult(_scorer.GetScore(recordPairSimilarity), 0M, string.Format("{0}.{1}", _ruleSet.ID, ruleID));
            }
            return new LinkingResult();
        }

        private bool RulePasses(LinkingRule rule, RecordPairSimilarity rps)
        {
            foreach (var rc in rule.RuleClauses)
                if (!ClausePasses(rc, rps))
                    return false;
            return true;
        }

        private static bool ClausePasses(LinkingRuleClause clause, RecordPairSimilarity rps)
        {
            // An identifier not in the index map reads as 0. For example, a GreaterThanOrEqual
            // clause of 0.9 fails for a score of 0.85, and an Equal clause of 1.0 passes only at
            // exactly 1.0.
            if (clause.ComparisonType == LinkingRuleClauseComparison.GreaterThanOrEqual && rps.GetScore(clause.Identifier) < clause.Score)
                return false;
            if (clause.ComparisonType == LinkingRuleClauseComparison.Equal && rps.GetScore(clause.Identifier) != clause.Score)
                return false;
            return true;
        }

        private void UnpackDataSources(string dataSources)
        {
            if (string.IsNullOrEmpty(dataSources))
                return;
            // " A, ,B " yields A and B. Later matching is case-sensitive, because the set uses the
            // default string comparer.
            _applicableDataSources.AddRange(
                dataSources.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(source => source.Trim()).Where(source => !string.IsNullOrEmpty(source)));
        }

        private bool RulesApplyToDataSources(string sourceOne, string sourceTwo)
        {
            // With no listed sources, the rule set applies to every pair. Otherwise both records
            // need a listed source, after trimming.
            if (_applicableDataSources.Count == 0)
                return true;
            if (string.IsNullOrEmpty(sourceOne))
                return false;
            if (string.IsNullOrEmpty(sourceTwo))
                return false;
            if (_applicableDataSources.Contains(sourceOne.Trim()) && _applicableDataSources.Contains(sourceTwo.Trim()))
                return true;
            return false;
        }

        private static Func<RecordPairSimilarity, string> CompileRuleSet(LinkingRuleSet ruleSet)
        {
            var paramExpression = Expression.Parameter(typeof(RecordPairSimilarity), "rps");
            var returnTarget = Expression.Label(typeof(string));

            var expressions = new List<Expression>();
            // Each rule becomes "if (all clauses) return ruleID;" in list order, so the first
            // passing rule wins. The trailing label supplies the empty string when no rule
            // returns.
            foreach (var rule in ruleSet.Rules)
            {
                Expression testRule = Expression.Constant(true);
                foreach (var clause in rule.RuleClauses)
                {
                    int identifierIndex;

                    // A clause whose identifier is unknown is left out of its rule's conjunction
                    // rather than failing.
                    if (RecordPairSimilarity.AllIdentifierTypes.TryGetValue(clause.Identifier, out identifierIndex))
                    {
                        Expression testClause;
                        // Both branches call GetScore with an int constant, which selects the
                        // index overload, so the compiled code reads the score array without name
                        // lookups.
                        if (clause.ComparisonType == LinkingRuleClauseComparison.GreaterThanOrEqual)
                            testClause = Expression.GreaterThanOrEqual(
                                Expression.Call(paramExpression, "GetScore", null, Expression.Constant(identifierIndex)), Expression.Constant(clause.Score));
                        else
                            testClause = Expression.Equal(
                                Expression.Call(paramExpression, "GetScore", null, Expression.Constant(identifierIndex)), Expression.Constant(clause.Score));

                        // Starting from constant true and chaining AndAlso stops at the first
                        // failing clause, and it lets a rule with no clauses pass.
                        testRule = Expression.AndAlso(testRule, testClause);
                    }
                }
                expressions.Add(Expression.IfThen(testRule, Expression.Return(returnTarget, Expression.Constant(rule.ID))));
            }
            expressions.Add(Expression.Label(returnTarget, Expression.Constant(string.Empty)));

            var expression = Expression.Block(expressions);

            var tree = Expression.Lambda<Func<RecordPairSimilarity, string>>(expression, paramExpression);
            return tree.Compile();
        }
    }
}
