using System;

namespace Spicy.RecordLinking
{
    /// A fairly straight forward implementation of the Soundex algorithm that implements IPhoneticEncoding
    public class Soundex : IPhoneticEncoding
    {
        private int _length = 4;
        /// <summary>
        /// Each digit is the code for the letter at the same position in _alphabet; 0 marks a
        /// letter that is skipped.
        /// </summary>
        private String _letterMap = "01230120022455012623010202";
        private String _alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Encode a string using the soundex algorithm.
        /// </summary>
        /// <param name="input">Input value to encode.</param>
        /// <returns>Encoded value.</returns>
        public string Encode(string input)
        {
            if (input == null || input == string.Empty)
            {
                return input;
            }

            input = input.ToUpper();
            // The first letter is kept as a letter, and its code is compared against the letter
            // that follows it.
            var output = input.Substring(0, 1); // copy first character
            var previousLetterCode = this.Map(output);

            // start at 2nd letter copy all but ignorables
            for (var i = 1; i < input.Length; i++)
            {
                var thisLetterCode = this.Map(input.Substring(i, 1));
                // A skipped letter still resets previousLetterCode, so the same code repeated
                // across a vowel is written twice.
                if (thisLetterCode != previousLetterCode && thisLetterCode != "0")
                {
                    output += thisLetterCode;
                }

                previousLetterCode = thisLetterCode;
            }

            // pad with 0's
            while (output.Length < this._length)
            {
                output += "0";
            }

            // truncate to _length
            output = output.Substring(0, this._length);
            return output;
        }

        public string Map(string letter)
        {
            // A character outside A to Z is treated as a skipped letter.
            var index = _alphabet.IndexOf(letter);
            if (index < 0)
            {
                return "0";
            }

            return _letterMap.Substring(index, 1);
        }
    }
}
