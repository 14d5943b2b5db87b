using Spicy.Primitives;

namespace Spicy.Standardization
{
	/// <summary>
	/// Append the specified character as many times as needed to an output field
	/// in order to meet the specified field length.
	/// </summary>
	public class PaddingStringStandardizer : IStandardizer
	{
		private readonly int _totalWidth;
		private readonly char _paddingChar;
		private readonly StringDirection _direction;

		public PaddingStringStandardizer(StringDirection direction, int desiredWidth, char paddingChar)
		{
			_totalWidth = desiredWidth;
			_paddingChar = paddingChar;
			_direction = direction;
		}

		#region IStandardizer Members

		public Field[] Standardize(Field inputField)
		{
			string inputString = inputField.Value.ToString();
			// Values already at or over the width come back unchanged; this never shortens.
			if (inputString.Length >= _totalWidth)
				return new Field[] { inputField };

			switch (_direction)
			{
				case StringDirection.Left:
					// Left pads on the left, e.g. width 5 with '0' turns "42" into "00042".
					return new Field[] { new Field(inputField.Name, inputString.PadLeft(_totalWidth, _paddingChar)) };
				default:
					// Any other direction pads on the right.
					return new Field[] { new Field(inputField.Name, inputString.PadRight(_totalWidth, _paddingChar)) };
			}
		}
		#endregion
	}
}
