/*
 * Reduces a name to a phonetic key through a fixed series of string rewrites, so that differently
 * spelled names that sound alike get the same key. The steps run in order and each works on the
 * previous step's result: trailing S and Z are dropped, prefixes and suffixes are rewritten,
 * interior letters are mapped, trailing A is dropped, repeated letters are collapsed, and a
 * leading vowel is restored. "EVANS" becomes "EVAN".
 */
using System;

namespace Spicy.RecordLinking
{
    /// Has been reformated, and implements IPhoneticEncoding
    public class NYSIIS : IPhoneticEncoding
    {
        /// <summary>
        /// Encode a string. 
        /// </summary>
        /// <param name="input">Input value to encode.</param>
        /// <returns>Encoded value.</returns>
        public String Encode(String input)
        {
            // A null input is returned as null and an empty input as empty; neither reaches the
            // rewrite steps.
            if (input == null)
            {
                return null;
            }

            if (input == string.Empty)
            {
                return string.Empty;
            }

            // Any exception returns the input exactly as given, not upper-cased. For example, an
            // input made only of S and Z is emptied by step 1, and taking its first character then
            // throws.
            try
            {
                var Name = input.ToUpper();

                // Step 1 Get rid of trailing S and Z
                while (Name.EndsWith("S") || Name.EndsWith("Z"))
                {
                    Name = Name.Substring(0, Name.Length - 1);
                }

                // Step 2A Replace first characters
                if (Name.StartsWith("MAC"))
                {
                    // Substring(2) keeps the C of "MAC", so "MACDONALD" becomes "MCCDONALD"; step
                    // 5 later collapses the doubled C.
                    Name = "MC" + Name.Substring(2);
                }
                else if (Name.StartsWith("PF"))
                {
                    Name = "F" + Name.Substring(1);
                }

                // Step 2B Replace last Characters
                if (Name.EndsWith("IX"))
                {
                    Name = Name.Substring(0, Name.Length - 2) + "IC";
                }
                else if (Name.EndsWith("EX"))
                {
                    Name = Name.Substring(0, Name.Length - 2) + "EC";
                }
                else if (Name.EndsWith("YE") || Name.EndsWith("EE") || Name.EndsWith("IE"))
                {
                    Name = Name.Substring(0, Name.Length - 2) + "Y";
                }
                else if (Name.EndsWith("NT") || Name.EndsWith("ND"))
                {
                    Name = Name.Substring(0, Name.Length - 2) + "D";
                }

                // Step 3 replace interior characters
                Name = Name.Substring(0, 1) + Name.Substring(1).Replace("EV", "EF");
                // The first letter is taken after the prefix rewrite but before vowels become A,
                // so step 6 can put a leading E, I, O or U back.
                var FirstChar = Name.Substring(0, 1);
                Name = Name.Replace("E", "A").Replace("I", "A").Replace("O", "A").Replace("U", "A");
                Name = Name.Replace("AW", "A");
                Name = Name.Replace("GHT", "GT");
                Name = Name.Replace("DG", "G");
                Name = Name.Replace("PH", "F");
                Name = Name.Replace("AH", "A");
                // The first character is kept apart so that a leading H is not dropped here; the
                // M, Q and Z rules below do the same.
                Name = Name.Substring(0, 1) + Name.Substring(1).Replace("HA", "A");
                Name = Name.Replace("KN", "N").Replace("K", "C");
                Name = Name.Substring(0, 1) + Name.Substring(1).Replace("M", "N");
                Name = Name.Substring(0, 1) + Name.Substring(1).Replace("Q", "G");
                Name = Name.Replace("SH", "S");
                Name = Name.Replace("SCH", "S");
                Name = Name.Replace("YW", "Y");
                // This replaces only the Ys between the first and last characters. A one-letter
                // name is skipped because the middle Substring would need a negative length.
                if (Name.Length > 1)
                {
                    Name = Name.Substring(0, 1) + Name.Substring(1, Name.Length - 2).Replace("Y", "A") + Name.Substring(Name.Length - 1);
                }

                Name = Name.Replace("WR", "R");
                Name = Name.Substring(0, 1) + Name.Substring(1).Replace("Z", "S");
                if (Name.EndsWith("AY"))
                {
                    Name = Name.Substring(0, Name.Length - 2) + "Y"; // original has and extra letter here ('Y'), but fails simple cases
                }

                // step 4 remove trailing A
                while (Name.EndsWith("A"))
                {
                    // This can empty the name, for example "A", and step 6 then falls back to the
                    // first letter.
                    Name = Name.Substring(0, Name.Length - 1);
                }

                //step 5 Replace duplicate adjacent letters with single letter
                var Out = Name;
                var LastChar = "";
                Name = "";
                for (var i = 0; i < Out.Length; i++)
                {
                    if (LastChar != Out.Substring(i, 1))
                    {
                        LastChar = Out.Substring(i, 1);
                        Name += LastChar;
                    }
                }

                // step 6 add first letter to beginning
                if (Name.Length == 0)
                {
                    Name = FirstChar;
                }
                else if (FirstChar == "E" || FirstChar == "I" || FirstChar == "O" || FirstChar == "U")
                {
                    if (Name.Substring(0, 1) != "A")
                    {
                        Name = FirstChar + Name;
                    }
                    else
                    {
                        Name = FirstChar + Name.Substring(1);
                    }
                }

                return Name;
            }
            catch
            {
                return input;
            }
        }
    }
}
