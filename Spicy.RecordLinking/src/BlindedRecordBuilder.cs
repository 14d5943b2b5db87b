using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IxlaNo.Configuration;
using IxlaNo.Encryption;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// Used to build <see cref="BlindedRecord"/> from fields and identifiers.
    /// </summary>
    public class BlindedRecordBuilder
    {
        private readonly PermutationBuilder _permutationBuilder;
        private readonly IHash _hash;
        private readonly PermutatorFactory _permutatorFactory = new PermutatorFactory();
        private readonly bool _compact;

        /// <summary>
        /// Constructor for BlindedRecordBuilder object.
        /// </summary>
        /// <param name="hashConfiguration">The hash configuration for the hash algorithms to use.</param>
        public BlindedRecordBuilder(IEnumerable<HashConfiguration> hashConfiguration)
        {
            _hash = HashFactory.Create(hashConfiguration);
            _permutationBuilder = new PermutationBuilder(_hash);
            // Compact mode is chosen when no hash settings are given, and it changes which
            // permutators the factory creates.
            _compact = hashConfiguration == null || !hashConfiguration.Any();
        }

        /// <summary>
        /// Builds an blinded record given the record ID and a collection of fields (and their identifier.
        /// </summary>
        /// <param name="recordID">Record identifier.</param>
        /// <param name="outputFields">Fields that contribute PII to the blinded record.</param>
        /// <returns>A <see cref="BlindedRecord"/> representing the blinded information from the given fields.</returns>
        public BlindedRecord BuildBlindedRecord(Guid recordID, IEnumerable<Field> outputFields)
        {
            var result = new BlindedRecord {RecordID = recordID};

            // One identifier is added per field, in input order; a field with a null Value throws.
            foreach (var field in outputFields)
            {
                var permutator = _permutatorFactory.Create(field.Name, _compact);
                // The raw value is hashed, and its permutations are hashed separately below. A date
                // is hashed in the "MM/dd/yyyy" form of DatePermutator, so it equals its exact variant.
                var text = field.Value is DateTime ? ((DateTime)field.Value).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) : field.Value.ToString();
                result.Identifiers.Add(CreateIdentifier(field.Name, text, permutator.Permute(field.Value)));
            }

            return result;
        }

        private BlindedIdentifier CreateIdentifier(string identifierType, string text, PlainTextPermutation[] permutations)
        {
            // The same encryption flag applies to the main hash and to all of its permutations.
            var requireHash = KnownRecordLinkingIdentifierTypes.RequiresEncryption(identifierType);
            var result = new BlindedIdentifier
            {
                Type = identifierType,
                Hash = _hash.GetHash(text, requireHash)
            };

            if (permutations == null || permutations.Length == 0)
            {
                // Empty results are stored as null, not as an empty list, so readers must check
                // for null.
                result.Permutations = null;
            }
            else
            {
                result.Permutations = new List<Permutation>(_permutationBuilder.Build(permutations, requireHash));
            }

            return result;
        }
    }
}
