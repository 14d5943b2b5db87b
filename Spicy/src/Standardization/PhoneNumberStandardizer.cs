using System;
using Spicy.Primitives;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Spicy.Standardization
{
	/// <summary>
	/// Standardize and tokenize phone numbers.
	/// </summary>
	/// <remarks>
	/// 1) Cleans up common extension formatting issues when detected.
	/// 
	/// Knows two sets of phone number formats.
	/// 1) NorthAmerican Numbering plan (country code set discussed here:
	/// http://en.wikipedia.org/wiki/North_American_Numbering_Plan#NANP_Countries_and_Territories
	/// ).
	/// 2)  International phone numbers ("+" then numbers)
	/// </remarks>
	public class PhoneNumberStandardizer : IStandardizer
	{

		#region matchers

		#region NorthAmerican Phone Numbers

		/// <summary>
		/// Area code and prefix are optional, so a bare seven-digit "555-1234" still matches; the
		/// extension takes exactly four digits.
		/// </summary>
		private const string _naPhoneNumberRegexString =
		 @"^\s* ([01])? \s* [-.]? # capture prefix
				\s* \(? \s* (\d{3})? \s* \)? # area code (with optional ())
				\s* [-.]? # seperator 
				\s* (\d{3}) # exchange number
				\s* [-.]? # seperator 
				\s* (\d{4}) # subscriber number
				\s* [-.\#]?  # extension seperator
				\s* \(? \s* (\d{4})? \s* \)? \s* $ # extension (with optional () ) ";
		private static Regex _naPhoneNumberRegex =
			new Regex(_naPhoneNumberRegexString,
				RegexOptions.IgnorePatternWhitespace | RegexOptions.Compiled);
		#endregion

		#region International Phone Numbers

		/// <summary>
		/// The lazy country code takes as few digits as the remaining groups allow, and unlike the
		/// North American pattern the area code is required here.
		/// </summary>
		private const string _internPhoneNumberRegexString =
		 @"^\s* \+? \s* \(? \s* (\d+?) \s* \)? # capture country code 
				\s* [-.]? # seperator 
				\s* \(? \s*([01])? \s* \)? # capture prefix (with optional () )
				\s* [-.]? # seperator 
				\s* \(? \s* (\d{3}) \s* \)? # area code (with optional ())
				\s* [-.]? # seperator 
				\s* (\d{3}) # exchange number
				\s* [-.]? # seperator
				\s* (\d{4}) \s* # subscriber number
				\s* [-.\#]? \s* # extension seperator
				\(? \s* (\d{4})? \s* \)? \s* $ # extension (with optional () ) ";
		private static Regex _internPhoneNumberRegex =
			new Regex(_internPhoneNumberRegexString,
				RegexOptions.IgnorePatternWhitespace | RegexOptions.Compiled);

		#endregion

		#endregion

		#region letter handling

		#region Init

		private static Dictionary<char, char> _letterMap =
			InitLetterMap();

		private static Dictionary<char, char> InitLetterMap()
		{
			var NumbersAndLetters = new[] {
				new Tuple<char, string>('2', "ABC"),
				new Tuple<char, string>('3', "DEF"),
				new Tuple<char, string>('4', "GHI"),
				new Tuple<char, string>('5', "JKL"),
				new Tuple<char, string>('6', "MNO"),
				new Tuple<char, string>('7', "PQRS"),
				new Tuple<char, string>('8', "TUV"),
				new Tuple<char, string>('9', "WXYZ") };
			Dictionary<char, char> letterMap =
				new Dictionary<char, char>(36, new CaseInsensitiveCharComparer());

			// Convert.ToChar(int) maps 0..9 to control characters, not '0'..'9', so these entries
			// never match a digit in the input.
			for (int i = 0; i <= 9; i++)
				letterMap.Add(Convert.ToChar(i), Convert.ToChar(i));

			// Each letter maps to its keypad digit, e.g. 'S' to '7'; lower case matches through
			// the comparer.
			foreach (Tuple<char, string> numAndLet in NumbersAndLetters)
			{
				string letters = numAndLet.Item2;
				for (int i = 0; i < letters.Length; i++)
				{
					char letter = letters[i];
					letterMap.Add(letter, numAndLet.Item1);
				}
			}


			return letterMap;
		}

		#endregion

		/// <summary>
		/// Characters not in the map stay as they are, so separators and the '#' extension marker
		/// survive.
		/// </summary>
		private string CleanLetters(string phoneNum)
		{
			StringBuilder sb = new StringBuilder(phoneNum);
			for (int i = 0; i < sb.Length; i++)
				if (_letterMap.ContainsKey(sb[i]))
					sb[i] = _letterMap[sb[i]];

			return sb.ToString();
		}

		private class CaseInsensitiveCharComparer : IEqualityComparer<char>
		{

			public bool Equals(char x, char y)
			{
				return char.ToLower(x) == char.ToLower(y);
			}

			/// <summary>
			/// Hashes the lower-case char, so 'a' and 'A' fall in the same bucket as Equals needs.
			/// </summary>
			public int GetHashCode(char x)
			{
				return char.ToLower(x).GetHashCode();
			}
		}
		#endregion

		#region number techniques

		/// <summary>
		/// Letters are converted to keypad digits before matching, e.g. "555-CALL" becomes
		/// "555-2255".
		/// </summary>
		private bool MatchNorthAmericanWithLetters(string phoneNum, out Field[] outFields)
		{
			phoneNum = CleanLetters(phoneNum);
			return MatchNorthAmericanAllNum(phoneNum, out outFields);
		}

		private bool MatchNorthAmericanAllNum(string phoneNum, out Field[] outFields)
		{
			Match match = _naPhoneNumberRegex.Match(phoneNum);
			if (match.Success)
			{
				List<Field> goodFields = new List<Field>();
				Group areaCodePrefix = match.Groups[1];
				Group areaCode = match.Groups[2];
				Group exchange = match.Groups[3];
				Group subscriberNumber = match.Groups[4];
				Group extension = match.Groups[5];

				//cast out as Field a string conversion of the capture
				if (areaCodePrefix.Success)
					goodFields.Add(new Primitives.Field(PhoneTokenType.AreaCodePrefix.ToString(), areaCodePrefix.Value));
				if (areaCode.Success)
					goodFields.Add(new Primitives.Field(PhoneTokenType.AreaCode.ToString(), areaCode.Value));
				// Exchange and subscriber groups are not optional in the pattern, so they are
				// always added on success.
				goodFields.Add(new Primitives.Field(PhoneTokenType.Exchange.ToString(), exchange.Value));
				goodFields.Add(new Primitives.Field(PhoneTokenType.SubscriberNumber.ToString(), subscriberNumber.Value));
				if (extension.Success)
					goodFields.Add(new Primitives.Field(PhoneTokenType.Extension.ToString(), extension.Value));

				outFields = goodFields.ToArray();
				return true;
			}

			//lost output params always need to be assigned to a value they can hold
			outFields = new Field[] { };
			return false;
		}

		private bool MatchInternational(string phoneNum, out Field[] outFields)
		{
			Match match = _internPhoneNumberRegex.Match(phoneNum);
			if (match.Success)
			{
				List<Field> goodFields = new List<Field>();
				Group countryCode = match.Groups[1];
				Group prefix = match.Groups[2];
				Group areaCode = match.Groups[3];
				Group exchange = match.Groups[4];
				Group subscriberNum = match.Groups[5];
				Group extension = match.Groups[6];

				//cast out as Field a string conversion of the capture
				if (countryCode.Success)
					goodFields.Add(new Primitives.Field(PhoneTokenType.CountryCode.ToString(), countryCode.Value));
				if (prefix.Success)
					goodFields.Add(new Primitives.Field(PhoneTokenType.AreaCodePrefix.ToString(), prefix.Value));
				if (areaCode.Success)
					goodFields.Add(new Primitives.Field(PhoneTokenType.AreaCode.ToString(), areaCode.Value));
				goodFields.Add(new Primitives.Field(PhoneTokenType.Exchange.ToString(), exchange.Value));
				goodFields.Add(new Primitives.Field(PhoneTokenType.SubscriberNumber.ToString(), subscriberNum.Value));
				if (extension.Success)
					goodFields.Add(new Primitives.Field(PhoneTokenType.Extension.ToString(), extension.Value));

				outFields = goodFields.ToArray();
				return true;
			}

			//lost output params always need to be assigned to a value they can hold
			outFields = new Field[] { };
			return false;
		}

		#endregion

		#region Extension Logic

		/*Many possible extension formats
		 *<b> extension </b>
		 *<b> extensio </b> for cut-off OCR
		 *<b> extensi </b> for missing last char OCR
		 *"<b> extension." </b>   all the above plus a trailing "."
		 *<b> ext </b> just "ext"
		 *<b> ext. </b> most common ext plus "."
		 *<b> x </b> super short
		 *<b> # </b>
		 */
		private string CleanExtension(string phoneNum)
		{
			//clean all extensions formats by replacing them wil the "#" char.
			//Then the tearoff logic will get it as an extension break.
			const string extensionString = "extension";
			string result = phoneNum;
			// Runs from the longest prefix down to "ext", and the dotted form before the plain
			// one, so "extension." becomes "#" and not "#." or "#nsion".
			for (int i = extensionString.Length; i >= 3; i--)
			{
				var extToClean = extensionString.Substring(0, i);

				var extWithDot = extToClean + ".";
				result = result.Replace(extWithDot, "#");
				// Case-sensitive, so "EXT" or "Ext" is left as it is.
				result = result.Replace(extToClean, "#");
			}
			// The short "x" counts only when digits alone follow it, so letters of a number stay.
			result = Regex.Replace(result, @"x\.?(?=\s*\d+\s*$)", "#");

			return result;
		}

		#endregion

		/// <summary>
		/// Try to recognize the input phone number and break into components.
		/// </summary>
		public Field[] Standardize(Field inputField)
		{
			Field[] goodFields;

			//bail out on null fields
			if (Primitives.Field.IsNullField(inputField))
				return new Primitives.Field[] { };

			goodFields = new Field[] { inputField };
			// Fields not named PhoneNumber are returned unchanged.
			if (inputField.Name != PhoneTokenType.PhoneNumber.ToString())
				return goodFields;

			string phoneNum = inputField.Value.ToString();

			// Extension words turn into '#' first so the patterns' extension separator can catch
			// them.
			string cleanedInput = CleanExtension(phoneNum);


			//try and match with all number split types
			//then try to match with letter numbers
			//then give up and match with international
			if (MatchNorthAmericanAllNum(cleanedInput, out goodFields))
				return goodFields;
			else
				if (MatchNorthAmericanWithLetters(cleanedInput, out goodFields))
					return goodFields;
				else
				{
					// Its result is ignored; on failure the out array is empty, so unrecognised
					// numbers give no fields.
					MatchInternational(cleanedInput, out goodFields);
					return goodFields;
				}
		}
	}
}
