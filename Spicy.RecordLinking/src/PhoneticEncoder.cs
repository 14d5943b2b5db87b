using System;

namespace Spicy.RecordLinking
{
    /// <summary>
    /// Encode strings using phonetic encoding translation.
    /// </summary>
    public class PhoneticEncoder
    {
        /// <summary>
        /// Apply a soundex phonetic encoding translation on a string.
        /// </summary>
        /// <param name="text">Text on which to apply phonetic encoding.</param>
        /// <returns>Encoded text.</returns>
        public static String GetSoundex(String text)
        {
            // A new encoder is created on each call, so the method holds no shared state between
            // calls.
            return new Soundex().Encode(text);
        }

        /// <summary>
        /// Apply a New York phonetic encoding (NYSIIS) translation on a string.
        /// </summary>
        /// <param name="text">Text on which to apply phonetic encoding.</param>
        /// <returns>Encoded text.</returns>
        public static String GetNYSIIS(String text)
        {
            // This uses the modified variant, not the NYSIIS class.
            return new MilaRelModifiedNYSIIS().Encode(text);
        }
    }
}
