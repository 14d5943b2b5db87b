using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    public class NameBigramPermutator : IPermutator
    {
        private readonly bool _compact = false;
        public NameBigramPermutator(bool compact)
        {
            this._compact = compact;
        }
        public PlainTextPermutation[] Permute(object val)
        {
            if (val == null)
            {
                throw new ArgumentNullException("val");
            }

            string[] nameParts = val.ToString().Split(new char[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            List<PlainTextPermutation> permutations = new List<PlainTextPermutation>();
            StringBuilder prevPartialName = new StringBuilder();
            BigramPermutator bigramPermutator = new BigramPermutator(this._compact);

            var previouslySetName = false;
            for (int i = 0; i < nameParts.Length; i++)
            {
                bool isNameSuffix = IsNameSuffix(nameParts[i]);
                
                // This stays true once any real name part appears, so leading suffixes never form
                // a prefix key by themselves.
                previouslySetName |= !isNameSuffix;

                prevPartialName.Append(nameParts[i]);

                // Any partial prefix is a possible name match
                if (previouslySetName)
                {
                    var resultSet = bigramPermutator.Permute(prevPartialName.ToString());
                    foreach (var p in resultSet)
                    {
                        // The factor is 0.8 + 0.2 × (i + 1) / parts. For "Mary Ann Jr", "Mary"
                        // scales by about 0.867, "MaryAnn" by 0.933 and "MaryAnnJr" by 1.0.
                        p.Similarity *= 0.8M + 0.2M * ((decimal)(i + 1) / nameParts.Length);
                    }
                    permutations.AddRange(resultSet);
                }

                // Any subsequent name parts are a possible name match
                if(i > 0 & !isNameSuffix)
                {
                    // The first part is already covered by the first prefix, so only later parts
                    // such as "Ann" are added alone.
                    var resultSet = bigramPermutator.Permute(nameParts[i]);
                    foreach (var p in resultSet)
                    {
                        p.Similarity *= 0.7M;
                    }
                    permutations.AddRange(resultSet);
                }
            }

            return permutations.ToArray();
        }

        /// <summary>
        /// Matching is case-insensitive in the invariant culture, so "jr", "Sr" and "iii" count as
        /// suffixes, while other roman numerals do not.
        /// </summary>
        private bool IsNameSuffix(string partialName)
        {
            // Junior and Senior and prepend or append
            if (StringComparer.InvariantCultureIgnoreCase.Equals(partialName, "JR") ||
                StringComparer.InvariantCultureIgnoreCase.Equals(partialName, "SR"))
            {
                return true;
            }

            // Let's only match on the roman numerals 1-4 to keep this simple. The odds of
            // a given name be a roman numeral greater than 4 is vanishingly small anyway.
            if (StringComparer.InvariantCultureIgnoreCase.Equals(partialName, "I") ||
                StringComparer.InvariantCultureIgnoreCase.Equals(partialName, "II") ||
                StringComparer.InvariantCultureIgnoreCase.Equals(partialName, "III") ||
                StringComparer.InvariantCultureIgnoreCase.Equals(partialName, "IV"))
            {
                return true;
            }

            return false;
        }
    }
}
