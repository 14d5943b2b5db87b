using System;

namespace Spicy.Standardization
{

	/// <summary>
	/// Remove all characters that are not in the Alphabet or 0-9.
	/// </summary>
	/// <remarks>
	/// Input string is first converted to lower case.
	/// </remarks>
	public class AlphaNumericStandardizer : IStandardizer
	{
		/// <summary>
		/// Lower-cases the whole value first, so letters come out lower case and only letters and
		/// digits survive, e.g. "A-1 b" gives "a1b".
		/// </summary>
		public Primitives.Field[] Standardize(Primitives.Field inputField)
		{
			string origString;
			string cleanedString;

			origString = inputField.Value.ToString().ToLower();
			cleanedString = RemoveNonAlphaNumeric(origString);
			return new Primitives.Field[] { new Primitives.Field(inputField.Name, cleanedString) };
		}

		/// <summary>
		/// Builds by string concatenation, one character per step; an input with no letters or
		/// digits gives an empty string.
		/// </summary>
		private string RemoveNonAlphaNumeric(string input)
		{
			string curStr = "";

			for (int i = 0; i < input.Length; i++)
				if (char.IsLetterOrDigit(input, i))
					curStr += input.Substring(i, 1);

			return curStr;
		}
	}
}
