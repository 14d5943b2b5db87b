/*
 * Turns scored record pairs into links by trying strategies in a fixed order: every definite
 * strategy, then every possible strategy. The first strategy whose result is a match decides the
 * pair. Each pair therefore yields at most one link, and definite links take precedence over
 * possible ones.
 */
using System.Collections.Generic;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    public class IncrementalRecordLinker : IRecordLinker
    {
        private List<StrategyStatusPair> _strategyStatusList = new List<StrategyStatusPair>();

        public IncrementalRecordLinker(ILinkingStrategy[] definiteLinkingStrategies, ILinkingStrategy[] possibleLinkingStrategies)
        {
            foreach (var ls in definiteLinkingStrategies)
                _strategyStatusList.Add(new StrategyStatusPair(ls, LinkType.Definite));
            // These are added after the definite strategies, so list order encodes priority.
            foreach (var ls in possibleLinkingStrategies)
                _strategyStatusList.Add(new StrategyStatusPair(ls, LinkType.Possible));
        }

        public virtual List<SystemLink> GetRecordLinks(IEnumerable<RecordPairSimilarity> recordPairSimilarities)
        {
            var systemLinks = new List<SystemLink>();
            foreach (var rps in recordPairSimilarities)
            {
                foreach (var ls in _strategyStatusList)
                {
                    var linkResult = ls.Strategy.GetResult(rps);
                    if (linkResult.Score.IsMatch)
                    {
                        systemLinks.Add(CreateLink(rps, linkResult, ls.LinkStatus));
                        // The loop stops at the first match, so a pair never gets a second,
                        // lower-priority link.
                        break;
                    }
                }
            }
            return systemLinks;
        }

        private SystemLink CreateLink(RecordPairSimilarity recordPairSimilarity, LinkingResult linkingResult, LinkType linkType)
        {
            // The nested LinkScore initializer sets Score and Threshold on the object the new
            // SystemLink already holds, rather than assigning a new object.
            return new SystemLink
            {
                RecordIDOne = recordPairSimilarity.RecordIDOne,
                RecordIDTwo = recordPairSimilarity.RecordIDTwo,
                LinkScore = { Score = linkingResult.Score.Score, Threshold = linkingResult.Score.Threshold },
                Comment = linkingResult.Comment,
                LinkType = linkType
            };
        }

        private class StrategyStatusPair
        {
            public ILinkingStrategy Strategy;
            public LinkType LinkStatus;
            public StrategyStatusPair(ILinkingStrategy strategy, LinkType status)
            {
                Strategy = strategy;
                LinkStatus = status;
            }
        }
    }
}
