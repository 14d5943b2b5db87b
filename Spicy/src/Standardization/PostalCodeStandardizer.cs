/*
 * Splits a field named PostalCode into a ZipCode field of five digits and, when more digits
 * follow, a ZipCodeExtension field; fields with other names pass through unchanged, and null
 * fields yield an empty array. Standardize hands its one-element default array to
 * MatchAmericanZipCode by ref, and that method replaces the array only on a regex match, so
 * unmatched input comes back as the original field.
 */
using Spicy.Primitives;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Spicy.Standardization
{
	/// <summary>
	/// Tokenize and do very little clean up on Postal codes.
	/// </summary>
	/// <remarks>
	/// Currently only American Zip codes are processed.
	/// </remarks>
	public class PostalCodeStandardizer : IStandardizer
	{
		/// <summary>
		/// The pattern has no anchors, so the match can start anywhere in the string; "12345-6789"
		/// gives the groups "12345" and "6789".
		/// </summary>
		private static readonly string _zipCodeRegexString = @"
			\s* (\d{5}) \s*  # main zipcode
			-?               # seperator
			\s* (\d+)?		 # zipcode+4 extension
		";
		private static Regex _zipCodeRegex =
			new Regex(_zipCodeRegexString, RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		public Field[] Standardize(Field inputField)
		{
			//don't attempt to standardize null fields
			if (Field.IsNullField(inputField))
				return new Field[] { };

			Field[] goodFields = new Field[] { inputField };

			if (inputField.Name == PostalCodeTokenType.PostalCode.ToString())
			{
				string inputString = inputField.Value.ToString();

				MatchAmericanZipCode(inputString, ref goodFields);

				return goodFields;
			}
			else
				return goodFields;
		}

		private bool MatchAmericanZipCode(string zipCode, ref Field[] outFields)
		{
			Match match = _zipCodeRegex.Match(zipCode);
			if (match.Success)
			{
				Group firstZip = match.Groups[1];
				Group secondZip = match.Groups[2];

				List<Field> goodFields = new List<Field>(2);
				goodFields.Add(new Field(PostalCodeTokenType.ZipCode.ToString(), firstZip.Value));
				if (secondZip.Success)
					goodFields.Add(new Field(PostalCodeTokenType.ZipCodeExtension.ToString(), secondZip.Value));

				outFields = goodFields.ToArray();
				return true;
			}

			return false;
		}
	}
}
