using System.Collections.Generic;
using System.Linq;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// Calculates a normalized score from 0 to 1, for a given <see cref="RecordPairSimilarity"/>
    /// </summary>
    public class DefaultLinkScorer : ILinkScorer
    {
        /// <summary>
        /// The sum of all agreement weights, reached only when every identifier fully agrees:
        /// 9+8+1.5+1.5+2+5+5 = 32.
        /// </summary>
        private decimal _maxScore;
        /// <summary>
        /// The sum of all disagreement weights, reached when every identifier fully disagrees:
        /// -6-2-4.5-3.5-5-1.5-1.5 = -24.
        /// </summary>
        private decimal _minScore;
        private List<IdentifierWeight> _weights = new List<IdentifierWeight>();
        /// <summary>
        /// Initialize a new instance with default weightings for the following identifiers:
        /// SSN, MedicaidID, FirstName, LastName, DOB, PhoneNumber and AddressScore
        /// </summary>
        public DefaultLinkScorer()
        {
            _weights.Add(new IdentifierWeight("SSN", 9.0m, -6.0m));
            _weights.Add(new IdentifierWeight("MedicaidID", 8.0m, -2.0m));
            _weights.Add(new IdentifierWeight("FirstName", 1.5m, -4.5m));
            _weights.Add(new IdentifierWeight("LastName", 1.5m, -3.5m));
            _weights.Add(new IdentifierWeight("DOB", 2.0m, -5.0m));
            _weights.Add(new IdentifierWeight("PhoneNumber", 5.0m, -1.5m));
            _weights.Add(new IdentifierWeight("AddressScore", 5.0m, -1.5m));

            _maxScore = _weights.Select(w => w.AgreementWeight).Sum();
            _minScore = _weights.Select(w => w.DisagreementWeight).Sum();
        }

        /// <summary>
        /// Calculates similarity score for given pair
        /// </summary>
        /// <param name="rps">The pair of records to be scored</param>
        /// <returns>A score from 0.0 to 1.0</returns>
        public decimal GetScore(RecordPairSimilarity rps)
        {
            decimal score = 0m;
            foreach (var weight in _weights)
            {
                var sim = rps.GetScore(weight.IdentifierIndex);
                // Positive similarity is scaled by the agreement weight. Zero or negative
                // similarity uses the disagreement weight with its sign flipped, so a similarity
                // of 0 adds nothing.
                if (sim > 0)
                    score += sim * weight.AgreementWeight;
                else
                    score += -sim * weight.DisagreementWeight;
            }
            return Normalize(score);
        }

        private decimal Normalize(decimal input)
        {
            // Guards against dividing by zero when the two sums are equal.
            if (_minScore == _maxScore)
                return 1.0m;
            // Maps the range from -24 to 32 onto 0 to 1. A raw score of 4 gives (4+24)/56 = 0.5.
            // Similarities outside -1 to 1 would give results outside this range.
            return (input - _minScore) / (_maxScore - _minScore);
        }
    }
}
