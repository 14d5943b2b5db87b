namespace Spicy.Standardization
{
	/// <summary>
	/// Standardizer that doesn't standardize anything.  Use when you care about the existence of a value in the data
	/// (e.g. whether or not a value exists), but don't care what the value is.
	/// </summary>
	public class PassthroughStandardizer : IStandardizer
	{
		/// <summary>
		/// Returns the same field instance unchanged, including null fields, so the value's
		/// presence still counts downstream.
		/// </summary>
		public Primitives.Field[] Standardize(Primitives.Field inputField)
		{
			return new Primitives.Field[] { inputField };
		}
	}
}
