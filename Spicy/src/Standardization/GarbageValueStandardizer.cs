/*
 * Rejects field values that look like junk. A field passes only if its lower-cased, trimmed text
 * is non-empty, matches none of the garbage patterns and matches every valid-value pattern.
 * Universal garbage patterns apply to every field. Configured patterns are grouped by identifier
 * type, matched against field names, and compiled case-insensitively at construction. Passing
 * fields come back unchanged in a one-element array; rejected fields come back as an empty array.
 */
using Spicy.Standardization.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Spicy.Primitives;

namespace Spicy.Standardization
{
    public class GarbageValueStandardizer : IStandardizer
    {
        /// <summary>
        /// Both lookups stay null when no configuration is given; the helper methods check for this
        /// before reading them.
        /// </summary>
        ILookup<string, Regex> _configurableGarbageValues;
        ILookup<string, Regex> _configurableValidValues;
        /// <summary>
        /// The first two patterns are unanchored, so "unknown" or "empty" anywhere in the text
        /// rejects it, for example "empty lot". The third rejects text made only of whitespace and
        /// double quotes, such as a bare pair of quotes.
        /// </summary>
        readonly Regex[] _universalGarbageValues = new[]
        {
            new Regex("unknown", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex("empty", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"^(\s|\"")*$", RegexOptions.Compiled)
        };

        public GarbageValueStandardizer(GarbageValueConfiguration configuration)
        {
            if (configuration != null)
                InitializeGarbageValuesFromConfig(configuration);
        }

        public Field[] Standardize(Field inputField)
        {
            // Matching runs on this normalized copy, but the untouched inputField is what gets
            // returned. A null Value throws NullReferenceException here.
            var value = inputField.Value.ToString().ToLower().Trim();
            // Trim means all-whitespace input ends here as an empty string.
            if (value == string.Empty)
            {
                return new Field[0];
            }

            foreach (var garbageValue in GetGarbageValues(inputField.Name))
            {
                if (garbageValue.IsMatch(value))
                {
                    return new Field[0];
                }
            }

            foreach (var validValue in GetValidValues(inputField.Name))
            {
                // Every configured valid pattern must match. For example, the patterns ^\d+$ and
                // ^.{9}$ together accept only nine-digit text.
                if (!validValue.IsMatch(value))
                {
                    return new Field[0];
                }
            }

            return new Field[] { inputField };
        }

        private IEnumerable<Regex> GetGarbageValues(string fieldName)
        {
            // if we have any configurable garbage values for this field, use both configured and universal values
            if (_configurableGarbageValues != null && _configurableGarbageValues.Contains(fieldName))
                return GetAllGarbageValues(fieldName);

            // otherwise, just use the universal/default values
            return _universalGarbageValues;
        }

        private IEnumerable<Regex> GetValidValues(string fieldName)
        {
            // if we have any configurable valid values for this field, use them
            if (_configurableValidValues != null && _configurableValidValues.Contains(fieldName))
                return GetAllValidValues(fieldName);

            // otherwise, all values are valid, so return an empty set
            return new Regex[0];
        }

        /// <summary>
        /// This is a lazy iterator, so the sequence is rebuilt on each enumeration and the
        /// universal patterns are tried first.
        /// </summary>
        private IEnumerable<Regex> GetAllGarbageValues(string fieldName)
        {
            // return both universal and configured values
            foreach (var universalValue in _universalGarbageValues)
                yield return universalValue;

            foreach (var configuredValue in _configurableGarbageValues[fieldName])
                yield return configuredValue;
        }

        private IEnumerable<Regex> GetAllValidValues(string fieldName)
        {
            // return the configured values
            foreach (var validValue in _configurableValidValues[fieldName])
                yield return validValue;
        }

        private void InitializeGarbageValuesFromConfig(GarbageValueConfiguration configuration)
        {
            // Collections with null GarbageValues are skipped, and collections that share an
            // IdentifierType merge into one group. ToLookup runs immediately, so an invalid
            // pattern makes the Regex constructor throw ArgumentException during construction.
            _configurableGarbageValues = configuration.IdentifierGarbageCollections
                .Where(c => c.GarbageValues != null)
                .SelectMany(
                    c => c.GarbageValues,
                    (c, v) => new
                    {
                        IdentifierType = c.IdentifierType,
                        Regex = new Regex(v, RegexOptions.IgnoreCase | RegexOptions.Compiled)
                    })
                .ToLookup(a => a.IdentifierType, a => a.Regex);

            _configurableValidValues = configuration.IdentifierGarbageCollections
                .Where(c => c.ValidValues != null)
                .SelectMany(
                    c => c.ValidValues,
                    (c, v) => new
                    {
                        IdentifierType = c.IdentifierType,
                        Regex = new Regex(v, RegexOptions.IgnoreCase | RegexOptions.Compiled)
                    })
                .ToLookup(a => a.IdentifierType, a => a.Regex);
        }
    }
}
