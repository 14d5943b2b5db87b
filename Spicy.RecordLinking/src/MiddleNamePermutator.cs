/*
 * Produces fuzzy keys for a middle name, which is often recorded as just an initial. Longer names
 * run through the transposition, bigram, ignore-characters, phonetic and character-removal chain
 * that the factory builds for last names. The first letter is added at 0.7.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{ 
    public class MiddleNamePermutator : IPermutator
    {
        private readonly bool _compact = false;    
        public MiddleNamePermutator(bool compact)
        {
            this._compact = compact;
        }
        public PlainTextPermutation[] Permute(object val)
        {
            if (val == null)
            {
                throw new ArgumentNullException("val");
            }

            string label = val.ToString();
            
            if (string.IsNullOrEmpty(label))
            {
                return new PlainTextPermutation[0];
            }

            // A single character is treated as an initial and matched only as itself.
            if (label.Length == 1)
            {
                return new PlainTextPermutation[] { new PlainTextPermutation(label, 1M) };
            }

            var fullNamePermutator = new CompositePermutator();
            fullNamePermutator.AddPermutator(new TranspositionPermutator());
            fullNamePermutator.AddPermutator(new NameBigramPermutator(this._compact));
            fullNamePermutator.AddPermutator(new NameIgnoreCharactersPermutator());
            fullNamePermutator.AddPermutator(new NamePhoneticPermutator());
            fullNamePermutator.AddPermutator(new RemoveCharactersPermutator());

            var permutations = new List<PlainTextPermutation>(fullNamePermutator.Permute(val));
            // This lets "Ann" match a record that holds only "A".
            permutations.Add(new PlainTextPermutation(label.Substring(0, 1), 0.7M));
            return permutations.ToArray();
        }
    }
}
