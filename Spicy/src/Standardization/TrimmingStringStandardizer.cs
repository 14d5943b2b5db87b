using Spicy.Primitives;

namespace Spicy.Standardization
{
	/// <summary>
	/// Remove as many characters as needed to produce output field of the specified maximum length.
	/// </summary>
	public class TrimmingStringStandardizer : IStandardizer
	{
		readonly int _totalWidth;
		readonly StringDirection _direction;

		public TrimmingStringStandardizer(StringDirection direction, int desiredWidth)
		{
			_totalWidth = desiredWidth;
			_direction = direction;
		}

		public Field[] Standardize(Field inputField)
		{
			string inputString = inputField.Value.ToString();
			// Values at or under the width come back unchanged; this never lengthens.
			if (inputString.Length <= _totalWidth)
				return new Field[] { inputField };

			switch (_direction)
			{
				case StringDirection.Left:
					// Left keeps the leading characters, e.g. width 3 turns "abcdef" into
					// "abc".
					return new Field[] { new Field(inputField.Name, inputString.Substring(0, _totalWidth)) };
				default:
					// Any other direction keeps the trailing characters, e.g. width 3 turns
					// "abcdef" into "def".
					return new Field[] { new Field(inputField.Name, inputString.Substring(inputString.Length - _totalWidth, _totalWidth)) };
			}
		}
	}
}
