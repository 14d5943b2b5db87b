namespace Spicy.Standardization
{
	/// <summary>
	/// Standardizer that always fails.  Use when you don't care about the existence of a value in the data
	/// (e.g. whether or not a value exists).
	/// </summary>
	public class NullStandardizer : IStandardizer
	{
		/// <summary>
		/// Always returns an empty array, so this field never contributes anything to the output.
		/// </summary>
		public Primitives.Field[] Standardize(Primitives.Field inputField)
		{
			return new Primitives.Field[0];
		}
	}
}
