/*
 * Returns a single key, the NYSIIS phonetic code from PhoneticEncoder, at similarity 0.6, so names
 * spelled differently that sound alike can match. A null value throws.
 */
using System;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    public class NamePhoneticPermutator : IPermutator
    {
        public PlainTextPermutation[] Permute(object val)
        {
            if (val == null)
            {
                throw new System.ArgumentNullException("val");
            }

            string name = val.ToString();

            return new PlainTextPermutation[] { new PlainTextPermutation(PhoneticEncoder.GetNYSIIS(name), 0.6M) };
        }
    }
}
