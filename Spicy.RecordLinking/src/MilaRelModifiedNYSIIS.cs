using System;
using System.Text;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// Based on NYSIIS, but a few "tweeks" to the algorithm.
    /// </summary>
    public class MilaRelModifiedNYSIIS : IPhoneticEncoding
    {
        /// <summary>
        /// Encode in a modified NYSIIS format.
        /// </summary>
        /// <param name="inName">Input value to encode.</param>
        /// <returns>Encoded value.</returns>
        public string Encode(string inName)
        {
            var name = inName;

            try
            {
                var x = 0;
                var trailingSFound = 0;
                // Names longer than 200 characters overflow cIn, throw in CopyTo, and fall to the
                // catch, which returns the name as it stood at that moment.
                const int max = 200;
                var prev = 0;
                char firstChar = ' ';
                var cIn = new Char[max];
                var firstCharacterIsVowel = false;

                var sb = new StringBuilder(" ");

                // A null input throws here and the catch returns null.
                name = name.ToUpper();
                name.CopyTo(0, cIn, 0, name.Length);
                // The first letter is saved before any rule runs, so step 6 can restore a leading
                // vowel.
                firstChar = cIn[0];

                // Step 1 Get rid of trailing S and Z - get the last S or Z
                for (x = name.Length - 1; x >= 1 && trailingSFound == 0; x--)
                {
                    if (cIn[x] == 'S' || cIn[x] == 'Z')
                    {
                        cIn[x] = ' ';
                    }
                    else
                    {
                        trailingSFound = 1;
                    }
                }

                // Removed characters were set to spaces and are deleted below; this breaks if the
                // input already contained spaces.
                name = new string(cIn, 0, name.Length);

                // Clean what we just did
                sb = new StringBuilder(name);
                sb.Replace(" ", "");
                // string.Format treats braces as format items, so a name containing '{' or '}'
                // throws and the catch returns the value as it stood then.
                name = string.Format(string.Concat(sb));

                sb = new StringBuilder(name);

                // Step 2A Replace first characters
                if (sb.Length > 2)
                {
                    // The range limits the match to the start of the name.
                    sb.Replace("MAC", "MC", 0, 3);
                }

                if (sb.Length > 1)
                {
                    sb.Replace("PF", "F", 0, 2);
                }

                // Step 2B Replace last Characters
                if (sb.Length > 1)
                {
                    // Each rule checks only the last two characters, and every later rule looks at
                    // the ending that the earlier rules left; once a rule leaves one letter, the rest are skipped.
                    sb.Replace("IX", "IC", sb.Length - 2, 2);
                    sb.Replace("EX", "EC", sb.Length - 2, 2);
                    sb.Replace("YE", "Y", sb.Length - 2, 2);
                    if (sb.Length > 1) sb.Replace("EE", "Y", sb.Length - 2, 2);
                    if (sb.Length > 1) sb.Replace("IE", "Y", sb.Length - 2, 2);
                    if (sb.Length > 1) sb.Replace("NT", "D", sb.Length - 2, 2);
                    if (sb.Length > 1) sb.Replace("ND", "D", sb.Length - 2, 2);
                }

                // Step 3 replace interior characters
                if (sb.Length > 1)
                {
                    // The match starts at index 1, so a leading "EV" is left alone.
                    sb.Replace("EV", "EF", 1, sb.Length - 1);
                }

                // The vowel+W rules run before vowels become "A", so "EW" and "AW" are both
                // reduced.
                sb.Replace("AW", "A"); //-- Spec says this is in Step 2, but the examples in the spec treat it as here.  
                sb.Replace("EW", "E");
                sb.Replace("IW", "I");
                sb.Replace("OW", "O");
                sb.Replace("UW", "U");

                // Map all vowels to 'A', because they "represent vowel sounds, you just don't know which one to pick"
                sb.Replace("A", "A");
                sb.Replace("E", "A");
                sb.Replace("I", "A");
                sb.Replace("O", "A");
                sb.Replace("U", "A");

                // This runs after vowels become "A", so it sees the changed letters.
                sb.Replace("GHT", "GT"); // The spec says to do this anywhere.  The examples, however, see to "preserve the H".
                sb.Replace("DG", "G");
                sb.Replace("PH", "F");
                sb.Replace("AH", "A");

                if (sb.Length > 2)
                {
                    // Starting at 1 keeps a leading "HA" unchanged.
                    sb.Replace("HA", "A", 1, sb.Length - 1);
                }

                sb.Replace("KN", "N");
                sb.Replace("K", "C");

                if (sb.Length > 1)
                {
                    sb.Replace("M", "N", 1, sb.Length - 1);
                }

                if (sb.Length > 1)
                {
                    sb.Replace("Q", "G", 1, sb.Length - 1);
                }

                sb.Replace("SH", "S");
                sb.Replace("SCH", "S");
                sb.Replace("YW", "Y");

                // With length - 2 as the count, the first and last characters keep their "Y".
                if (sb.Length > 2)
                {
                    sb.Replace("Y", "A", 1, sb.Length - 2);
                }

                sb.Replace("WR", "R");

                if (sb.Length > 1)
                {
                    sb.Replace("Z", "S", 1, sb.Length - 1);
                }

                if (sb.Length > 2)
                {
                    // This count runs to the end of the string, so an "AY" anywhere after the
                    // first character is changed, not only at the end.
                    sb.Replace("AY", "Y", 1, sb.Length - 1);
                }

                name = string.Format(string.Concat(sb));
                // cIn still holds old characters past the new length, but only the first
                // name.Length characters are read after this.
                name.CopyTo(0, cIn, 0, name.Length);

                // step 4 remove trailing A
                trailingSFound = 0;
                // The stop at index 1 keeps the first character even when it is "A".
                for (x = name.Length - 1; x >= 1 && trailingSFound == 0; x--)
                {
                    if (cIn[x] == 'A')
                    {
                        cIn[x] = ' ';
                    }
                    else
                    {
                        trailingSFound = 1;
                    }
                }

                // sb.Length equals name.Length here, so the full rewritten text is kept.
                name = new string(cIn, 0, sb.Length);

                // Clean what we just did
                sb = new StringBuilder(name);
                sb.Replace(" ", "");
                name = string.Format(string.Concat(sb));

                //step 5 Replace duplicate adjacent letters with single letter
                name.CopyTo(0, cIn, 0, name.Length);

                for (x = 0; x < name.Length; x++)
                {
                    // Characters outside A to Z are dropped as well as repeats, and prev is not
                    // updated for them, so "A-A" collapses to "A".
                    if (prev == cIn[x] || cIn[x] < 'A' || cIn[x] > 'Z')
                    {
                        cIn[x] = ' ';
                    }
                    else
                    {
                        prev = cIn[x];
                    }
                }

                // Step 6 add first letter to beginning (if not already there from vowel-change)
                switch (firstChar)
                {
                case 'A':
                case 'E':
                case 'I':
                case 'O':
                case 'U':
                    // A leading vowel that became "A" gets its original letter back; otherwise the
                    // vowel is flagged to be put in front.
                    if (cIn[0] == 'A')
                    {
                        cIn[0] = firstChar;
                    }
                    else
                    {
                        firstCharacterIsVowel = true;
                    }

                    break;
                }

                name = new string(cIn, 0, name.Length);

                // Clean what we just did
                sb = new StringBuilder(name);
                sb.Replace(" ", "");

                if (firstCharacterIsVowel)
                {
                    // Formatting again means braces would throw here too.
                    name = string.Format(firstChar + "" + sb);
                }
                else
                {
                    name = string.Format(string.Concat(sb + ""));
                }

                return name;
            }
            catch
            {
                return name;
            }
        }
    }
}
