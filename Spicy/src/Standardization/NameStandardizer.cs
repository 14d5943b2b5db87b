using System;
using Spicy.Primitives;

namespace Spicy.Standardization
{
	/// <summary>
	/// Standardize person names by removing common symbols, punctuation and title/suffix strings.
	/// </summary>
	/// <remarks>Normalizes input by:
	/// 
	/// 1) replacing hyphens, periods & commas with spaces
	/// 2) removing apostrophes
	/// 3) trimming whitespace off of both ends of the strings
	/// </remarks>
	public class NameStandardizer : IStandardizer
	{
		public Primitives.Field[] Standardize(Primitives.Field inputField)
		{
			string cleanedString;
			string origString;

			// Null fields produce no output fields at all, rather than an empty-valued field.
			if (Primitives.Field.IsNullField(inputField))
				return new Primitives.Field[0];

			// check the field name to make sure it's a name field
			if (inputField.Name != PersonTokenType.LastName.ToString() &&
				inputField.Name != PersonTokenType.FirstName.ToString() &&
				inputField.Name != PersonTokenType.MiddleName.ToString())
			{
				// Fields other than first, middle or last name pass through untouched and keep
				// their case.
				return new Primitives.Field[] { inputField };
			}
			else
			{
				origString = inputField.Value.ToString().ToLower();
				cleanedString = origString.Replace('-', ' ');
				cleanedString = cleanedString.Replace('.', ' ');
				cleanedString = cleanedString.Replace(',', ' ');
				// Apostrophes are removed, not replaced, so "o'neil" becomes "oneil". Trim runs
				// last, after periods and commas became spaces, so "smith." ends as "smith".
				cleanedString = cleanedString.Replace("\'", "").Trim();
				return new Primitives.Field[] { new Primitives.Field(inputField.Name, cleanedString) };
			}
		}
	}
}
