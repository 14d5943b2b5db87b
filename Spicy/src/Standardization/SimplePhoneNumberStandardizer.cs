/*
 * Keeps the output of NumericStandardizer only when its first field's value has at least seven
 * characters, so shorter or empty results become an empty array.
 */
using Spicy.Primitives;

namespace Spicy.Standardization
{
	/// <summary>
	/// Strips non-numeric characters from Phone Numbers.
	/// </summary>
	public class SimplePhoneNumberStandardizer : IStandardizer
	{
		private NumericStandardizer _numericStandardizer = new NumericStandardizer();

		public Field[] Standardize(Field inputField)
		{
			Field[] outputFields = _numericStandardizer.Standardize(inputField);

			if (outputFields.Length > 0 && outputFields[0].Value.ToString().Length >= 7)
				return outputFields;
			else
				return new Field[] { };
		}
	}
}
