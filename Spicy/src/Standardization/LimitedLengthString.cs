/*
 * Splits a string at a maximum length: the first maxLength characters go to Base, and any rest
 * goes to Remainder, with its length in ExcessLength.
 */
namespace Spicy.Standardization
{
	public class LimitedLengthString
	{
		private readonly string _base;
		private readonly string _remainder;
		private readonly int _excessLength;

		public LimitedLengthString(string s, int maxLength)
		{
			if (s.Length <= maxLength)
			{
				_base = s;
				_excessLength = 0;
				_remainder = string.Empty;
			}
			else
			{
				// For example, "abcdef" with maxLength 4 gives Base "abcd", Remainder "ef" and
				// ExcessLength 2.
				_base = s.Substring(0, maxLength);
				_excessLength = s.Length - maxLength;
				_remainder = s.Substring(maxLength, _excessLength);
			}
		}

		public string Base
		{
			get { return _base; }
		}

		public string Remainder
		{
			get { return _remainder; }
		}

		public int ExcessLength
		{
			get { return _excessLength; }
		}
	}
}
