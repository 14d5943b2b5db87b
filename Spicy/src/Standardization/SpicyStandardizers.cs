/*
 * Both standardizers turn one input field into a one-element array holding a same-named field
 * whose value keeps only the letters (lowercased) or only the digits of the input's text.
 */
using Spicy.Primitives;
using System;

namespace Spicy.Standardization
{
    public class AlphaStandardizer:IStandardizer
    {
        public Field[] Standardize(Field inputField)
        {
            //get input
            string name = inputField.Name;
            // Non-string values are filtered by their ToString text; a null Value throws here.
            string value = inputField.Value.ToString();
            //standardize
            string standardizedValue = RemoveNonAlpha(value).ToLower();
            //return output
            return new Field[] {  new Field(name,standardizedValue)    };
        }
        private string RemoveNonAlpha(string input)
        {
            string output = "";
            for (int i = 0; i < input.Length; i++)
            {
                // IsLetter accepts any Unicode letter, so accented characters survive; "Ab-3c"
                // ends as "abc".
                if(char.IsLetter(input,i))
                {
                    output += input.Substring(i, 1);
                }
            }
            return output;
        }
    }

    public class NumericStandardizer:IStandardizer
    {
        public Field[] Standardize(Field inputField)
        {
            //get input
            string name = inputField.Name;
            string value = inputField.Value.ToString();
            //standardize
            string standardizedValue = RemoveNonNumeric(value);
            //return output
            return new Field[] { new Field(name, standardizedValue) };
        }
        private string RemoveNonNumeric(string input)
        {
            string output = "";
            for (int i = 0; i < input.Length; i++)
            {
                // IsDigit accepts any Unicode decimal digit; "12-3a" yields "123", and input
                // without digits yields an empty string.
                if (char.IsDigit(input, i))
                {
                    output += input.Substring(i, 1);
                }
            }
            return output;
        }
    }
}
