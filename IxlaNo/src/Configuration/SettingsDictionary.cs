/*
 * Turns a list of key/value settings into a dictionary lookup; a missing key raises
 * ConfigurationException, and a flag reads as false when absent.
 */
namespace IxlaNo.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;

    public class SettingsDictionary
    {
        /// <summary>
        /// Keys compare with the dictionary's default ordinal, case-sensitive string comparer.
        /// </summary>
        private Dictionary<string, string> _settings = new Dictionary<string, string>();

        public SettingsDictionary(IEnumerable<SettingKeyValue> settings)
        {
            foreach (var s in settings)
            {
                // Add throws on a repeated key and on a null key, so the list must hold each key
                // once.
                _settings.Add(s.Key, s.Value);
            }
        }

        public string this[string key]
        {
            get
            {
                // Checking first replaces the dictionary's KeyNotFoundException with a
                // ConfigurationException that names the key.
                if (ContainsKey(key) == false)
                {
                    throw new ConfigurationException("Key: " + key + " not present in settings dictionary");
                }
                return _settings[key];
            }
        }

        public bool ContainsKey(string key)
        {
            return _settings.ContainsKey(key);
        }

        public bool HasFlag(string flag)
        {
            if (!ContainsKey(flag)) return false;
            // Convert.ToBoolean accepts "true" or "false" in any case; other text throws
            // FormatException, and a null value gives false.
            return Convert.ToBoolean(this[flag]);
        }
    }

    /// <summary>
    /// A serializable setting pair, read from Key and Value XML attributes.
    /// </summary>
    public struct SettingKeyValue : IEquatable<SettingKeyValue>
    {
        [System.Xml.Serialization.XmlAttribute] public string Key { get; set; }

        [System.Xml.Serialization.XmlAttribute]
        public string Value { get; set; }

        /// <summary>
        /// A null or non-SettingKeyValue argument is not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is SettingKeyValue && Equals((SettingKeyValue)obj);
        }

        /// <summary>
        /// XOR of both hashes, so swapping key and value gives the same hash code. Hashed as Equals
        /// compares: ignoring case, with blank strings left out.
        /// </summary>
        public override int GetHashCode()
        {
            return StringCompare.HashTreatingNullOrWhiteSpaceAsEmpty(Key) ^ StringCompare.HashTreatingNullOrWhiteSpaceAsEmpty(Value);
        }

        public bool Equals(SettingKeyValue other)
        {
            return StringCompare.EqualTreatingNullOrWhiteSpaceAsEmpty(Key, other.Key) &&
                   StringCompare.EqualTreatingNullOrWhiteSpaceAsEmpty(Value, other.Value);
        }
    }
}
