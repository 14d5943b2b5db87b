using System;
using System.Collections.Generic;
using System.Reflection;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// Contains the record pair scores corresponding to the supported identifier types
    /// </summary>
    public class RecordPairSimilarity
    {
        /// <summary>
        /// Maps each identifier type to its array offset
        /// </summary>
        public static readonly Dictionary<string, int> AllIdentifierTypes;

        /// <summary>
        /// Static Constructor to allow mapping to identifier types to array offsets
        /// </summary>
        static RecordPairSimilarity()
        {
            // Offsets follow field reflection order, identifier types first and macros after;
            // duplicate values, even differing only in case, throw here.
            AllIdentifierTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int count = 0;
            foreach (var field in typeof(KnownRecordLinkingIdentifierTypes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                AllIdentifierTypes.Add((string)field.GetValue(null), count);
                count++;
            }
            foreach (var field in typeof(KnownRecordLinkingMacros).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                AllIdentifierTypes.Add((string)field.GetValue(null), count);
                count++;
            }
        }

        public RecordPairSimilarity(Guid recordIDOne, Guid recordIDTwo)
            : this(recordIDOne, null, recordIDTwo, null)
        {
        }

        /// <summary>
        /// Integer copies hold scores scaled by 100; rule comparisons read the decimal scores.
        /// </summary>
        public readonly int[] IntSimilarities = new int[RecordPairSimilarity.AllIdentifierTypes.Count];
        private readonly decimal[] _decimalSimilarities = new decimal[AllIdentifierTypes.Count];

        public RecordPairSimilarity(Guid recordIDOne, string recordOneDataSource, Guid recordIDTwo, string recordTwoDataSource)
        {
            RecordIDOne = recordIDOne;
            RecordOneDataSource = recordOneDataSource;
            RecordIDTwo = recordIDTwo;
            RecordTwoDataSource = recordTwoDataSource;
        }

        public Guid RecordIDOne { get; private set; }
        public Guid RecordIDTwo { get; private set; }
        public string RecordOneDataSource { get; private set; }
        public string RecordTwoDataSource { get; private set; }

        /// <summary>
        /// Retrieves the score of two records 
        /// </summary>
        public decimal GetScore(string identifierType)
        {
            int position;
            if (AllIdentifierTypes.TryGetValue(identifierType, out position))
                return _decimalSimilarities[position];
            // Unknown identifiers read as 0.
            return 0;
        }

        /// <summary>
        /// Retrieves the score of two records 
        /// </summary>
        public decimal GetScore(int identifierTypeIndex)
        {
            return _decimalSimilarities[identifierTypeIndex];
        }

        /// <summary>
        /// Sets the score of two records
        /// </summary>
        public void SetScore(string identifierType, decimal score)
        {
            int position;
            // Unknown identifiers are silently ignored.
            if (AllIdentifierTypes.TryGetValue(identifierType, out position))
                SetScore(position, score);
        }

        /// <summary>
        /// Sets the score of two records
        /// </summary>
        public void SetScore(int identifierTypeIndex, decimal score)
        {
            _decimalSimilarities[identifierTypeIndex] = score;

            // Positive scores are scaled and truncated, e.g. 0.857 becomes 85; zero and negatives
            // are truncated unscaled, so -0.5 becomes 0 and only -1.0 stays -1.
            if (score > 0)
                IntSimilarities[identifierTypeIndex] = (int)(score * 100);
            else
                IntSimilarities[identifierTypeIndex] = (int)(score);
        }
    }

    #region SimilarityScores

    /// <summary>
    /// Defines available similarity scores 
    /// </summary>
    public static class SimilarityScores
    {
        /// <summary>
        /// Scores run from FullDisagreement to FullAgreement, with 0 meaning the identifier was
        /// missing.
        /// </summary>
        public const decimal FullAgreement = 1.0m;
        public const decimal MissingIdentifier = 0.0m;
        public const decimal FullDisagreement = -1.0m;

    }

    #endregion
}
