using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using IxlaNo.Xml;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// Permutator where each value is permuted with nicknames.
    /// </summary>
    public class NicknamePermutator : IPermutator
    {
        /// <summary>
        /// Names are matched ignoring case, so "BOB" and "bob" find the same group.
        /// </summary>
        private readonly Dictionary<string, NameGroup> _nameGroups = new Dictionary<string, NameGroup>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Create a new NicknamePermutator.
        /// </summary>
        public NicknamePermutator()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The resource name is built from the namespace, so renaming the namespace or moving
            // the file breaks lookup. A missing resource gives a null stream, and the StreamReader
            // constructor then throws.
            var nicknamesStream = assembly.GetManifestResourceStream(typeof(NicknamePermutator).Namespace + ".Nicknames.xml");
            InitializeNicknamePermutator(new StreamReader(nicknamesStream));
        }

        /// <summary>
        /// Permute the value with a list of nicknames given version of the name.
        /// </summary>
        public PlainTextPermutation[] Permute(object val)
        {
            // The result is empty when the name is in no group, and the input name itself is never
            // returned.
            var permutations = new List<PlainTextPermutation>();

            // Given a name return the name and the nicknames. There may be more then one possible match becuase the name
            //      may be in multiple lists
            string name = val.ToString();
            NameGroup nameGroup;

            if (_nameGroups.TryGetValue(name, out nameGroup))
            {
                foreach (string otherName in nameGroup.Names)
                {
                    if (!StringComparer.OrdinalIgnoreCase.Equals(name, otherName))
                    {
                        // Nicknames are lower-cased and carry a fixed weight of 0.7.
                        permutations.Add(new PlainTextPermutation(otherName.ToLower(), .7M));
                    }
                }
            }

            return permutations.ToArray();
        }

        private void InitializeNicknamePermutator(TextReader nicknameFile)
        {
            var nicknames = nicknameFile.ReadToEnd();
            var nicknameGroups = StringSerializer.XmlToObject(nicknames, typeof(NicknameGroups)) as NicknameGroups;

            foreach (var nameGroup in nicknameGroups.NameGroups)
            {
                foreach (var name in nameGroup.Names)
                {
                    // A name listed in several groups maps to the names of all those groups.
                    NameGroup existing;
                    if (_nameGroups.TryGetValue(name, out existing) && existing != nameGroup)
                    {
                        var merged = new List<string>(existing.Names);
                        foreach (var other in nameGroup.Names)
                        {
                            if (!merged.Exists(n => StringComparer.OrdinalIgnoreCase.Equals(n, other)))
                            {
                                merged.Add(other);
                            }
                        }
                        _nameGroups[name] = new NameGroup { Names = merged.ToArray() };
                    }
                    else
                    {
                        _nameGroups[name] = nameGroup;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Group of names to XML serialize.
    /// </summary>
    public class NicknameGroups
    {
        private NameGroup[] _nameGroups;

        /// <summary>
        /// Instance of groups to XML serialize.
        /// </summary>
        [System.Xml.Serialization.XmlElement("NameGroup")]
        public NameGroup[] NameGroups { get { return _nameGroups; } set { _nameGroups = value; } }
    }

    /// <summary>
    /// Group of names to XML serialize.
    /// </summary>
    public class NameGroup
    {
        private string[] _names;

        /// <summary>
        /// Array of names to XML serialize.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Name")]
        public string[] Names { get { return _names; } set { _names = value; } }
    }
}
