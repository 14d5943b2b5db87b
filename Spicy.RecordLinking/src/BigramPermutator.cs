/*
 * Turns a value's string form into fuzzy match keys built from its sorted bigrams. Permute passes
 * the text to Bigrammer.CreateBigramSets. That method splits the text into overlapping
 * two-character grams and sorts them. For each subset size, from all grams down to the smallest
 * size that meets MinimumScore, it builds one key per combination from CombinationsPicker. Each
 * key scores the share of grams it keeps, and MaximumPermutations bounds both the building loop
 * and the returned array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Spicy.Primitives;

namespace Spicy.RecordLinking
{
    public class BigramPermutator : IPermutator
    {
        public const int MaximumPermutations = 5000;
        /// <summary>
        /// Permute passes this score, so for 3 grams the smallest kept size is ceil(3 × 0.66) = 2.
        /// </summary>
        public static readonly decimal MinimumScore = 0.66M;
        /// <summary>
        /// When true, keys are "==" plus the bare grams; otherwise they are a braced,
        /// comma-separated list.
        /// </summary>
        private readonly bool _compact = false;

        public BigramPermutator(bool compact)
        {
            this._compact = compact;
        }

        /// <summary>
        /// The bigrams come from val.ToString(), so any object is accepted, and each set's
        /// Similarity carries over to its permutation.
        /// </summary>
        public PlainTextPermutation[] Permute(object val)
        {
            var bigramSets = Bigrammer.CreateBigramSets(val.ToString(), MinimumScore, this._compact);
            return Array.ConvertAll(
                bigramSets,
                b => new PlainTextPermutation(b.Text, b.Similarity)
                );
        }

        public class Bigrammer
        {
            const int _gramLength = 2;

            /// <summary>
            /// Gets an array of strings from the specified string.
            /// </summary>
            /// <param name="input">the string from which the bigram set is included</param>
            /// <param name="minDiceScore">the minimum similarity value of the generated set with the original string; to include all sets specify 0, use 0.7 for similar</param>
            /// <returns>an array of BigramSet structs that details the bigram string and it's "similarity"</returns>
            /// <remarks>http://en.wikipedia.org/wiki/N-gram
            /// http://en.wikipedia.org/wiki/S%C3%B8rensen-Dice_coefficient</remarks> 
            public static BigramSet[] CreateBigramSets(string input, decimal minDiceScore, bool compact)
            {
                // An empty string yields no keys. A one-character string has no bigram, so it is
                // returned whole, scoring 1/1 = 1.
                if (input == String.Empty)
                {
                    return new BigramSet[0];
                }
                else if (input.Length == 1)
                {
                    BigramSet returnVal = new BigramSet();
                    returnVal.GramSetLength = 1;
                    returnVal.TotalGrams = 1;
                    returnVal.Text = input;
                    return new BigramSet[] { returnVal };
                }

                // A string of length L has L − 1 overlapping bigrams; "john" gives jo, oh, hn.
                int gramCount = input.Length - _gramLength + 1;

                string[] gramList = new string[gramCount];
                for (int i = 0; i < gramCount; i++)
                {
                    gramList[i] = input.Substring(i, _gramLength);
                }
                // Sorting (hn, jo, oh) makes keys independent of where each gram sat, so strings
                // that share bigrams in another order produce the same keys.
                Array.Sort(gramList);

                int smallestGramSetLength = ComputeSmallestGramSetLength(minDiceScore, gramCount);

                List<BigramSet> bigramSets = new List<BigramSet>();

                // Sizes run from largest down, so high-similarity keys come first and survive the
                // cap. The count is only tested before each size, so one size can overshoot the
                // cap.
                for (int gramSetLength = gramCount; gramSetLength >= smallestGramSetLength && bigramSets.Count < MaximumPermutations; gramSetLength--)
                {
                    CombinationsPicker picker = new CombinationsPicker(gramCount, gramSetLength);
                    foreach (var combination in picker.Pick())
                    {
                        bigramSets.Add(BuildGram(gramList, combination, compact));
                    }
                }

                return GetCappedResultSet(bigramSets, BigramPermutator.MaximumPermutations);
            }

            /// <summary>
            /// Appends the grams at the picked indices in reversed order, giving text like "{ ab,
            /// cd}" or "==abcd". actualSetLength suppresses the first separator and becomes
            /// GramSetLength.
            /// </summary>
            private static BigramSet BuildGram(string[] gramList, IEnumerable<int> combination, bool compact)
            {
                int actualSetLength = 0;
                StringBuilder gram = compact ? new StringBuilder("==", 100) : new StringBuilder("{ ", 100);

                foreach (int index in combination.Reverse())
                {
                    if (actualSetLength != 0 && !compact)
                    {
                        gram.Append(", ");
                    }
                    gram.Append(gramList[index]);
                    actualSetLength++;
                }
                if (!compact)
                {
                    gram.Append("}");
                }
                // Similarity is then picked grams over total grams; 2 of 3 grams gives about
                // 0.667.
                return new BigramSet()
                {
                    Text = gram.ToString(),
                    GramSetLength = actualSetLength,
                    TotalGrams = gramList.Length
                };
            }

            /// <summary>
            /// When the list is over the cap, only its first maxPermutations entries are kept, and
            /// these come from the largest sizes.
            /// </summary>
            private static BigramSet[] GetCappedResultSet(List<BigramSet> list, int maxPermutations)
            {
                if (list.Count <= maxPermutations)
                {
                    return list.ToArray();
                }
                else
                {
                    BigramSet[] returnVal = new BigramSet[maxPermutations];
                    list.CopyTo(0, returnVal, 0, maxPermutations);
                    return returnVal;
                }
            }

            /// <summary>
            /// Because Similarity = size / total, the smallest passing size is the ceiling of total
            /// × score. A score of 0 returns 0, so every size down to zero is tried while the list
            /// is under the cap.
            /// </summary>
            private static int ComputeSmallestGramSetLength(decimal minDiceScore, int totalGrams)
            {
                // minimum gram set length = ceiling( totalGrams * x )
                if (minDiceScore == 0.0M)
                {
                    return 0;
                }
                else
                {
                    return Convert.ToInt32(Math.Ceiling((totalGrams * (Double)minDiceScore)));
                }
            }
        }

        //=================================================================
        #region public struct BigramSet { ...

        /// <summary>
        /// The Text is the bigrammatic String,
        /// The GramSetLength is how many bigrams are included in the Text,
        /// The TotalGrams is how many grams were in the original String (the total possible).
        /// </summary>
        public struct BigramSet
        {
            private string _text;
            private int _gramSetLength;
            private int _totalGrams;

            public string Text
            {
                get { return _text; }
                set { _text = value; }
            }

            public int TotalGrams
            {
                get { return _totalGrams; }
                set { _totalGrams = value; }
            }

            public int GramSetLength
            {
                get { return _gramSetLength; }
                set { _gramSetLength = value; }
            }

            /// <summary>
            /// returns the share of the original grams included (assumes TotalGrams is nonzero and not less than GramSetLength).
            /// </summary>
            public decimal Similarity
            {
                get { return (decimal)this.GramSetLength / TotalGrams; }
            }
        }
        #endregion
        //-------------------------------------------------------------
    }
}
