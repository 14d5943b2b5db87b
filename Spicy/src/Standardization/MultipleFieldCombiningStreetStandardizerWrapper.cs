using System;
using System.Linq;
using System.Collections.Generic;
using Spicy.Primitives;
using System.Text;

namespace Spicy.Standardization
{
	/// <summary>
	/// Wrap the StreetStandardizer with all the extra logic to correctly split
	/// multiple Base or Direction tokens.  The logic creates an "OtherDescription" or
	/// "OtherDirection" token to hold the additional Base/Direction token strings.
	/// 
	/// This is to get around the nested standardization issues.
	/// </summary>
	public class MultipleFieldCombiningStreetStandardizerWrapper : IStandardizer
	{
		private readonly StreetStandardizer _standardizer = new StreetStandardizer();

		/// <summary>
		/// Output is grouped by token name, with each group's fields first.
		/// </summary>
		public Field[] Standardize(Field inputField)
		{
			ILookup<string, Field> lookupOfToks =
				_standardizer.Standardize(inputField).ToLookup(f => f.Name, f => f);

			List<Field> collection = new List<Field>(lookupOfToks.Count);
			foreach (var lookup in lookupOfToks)
			{

				collection.AddRange(lookupOfToks[lookup.Key]);
				// Only a group of two or more fields gets a combined field appended.
				if (lookup.Count() > 1)
				{
					StringBuilder sb = new StringBuilder();
					foreach(Field field in lookupOfToks[lookup.Key])
						sb.Append(field.ToString());

					collection.Add( new Field(lookup.Key, sb.ToString()) );
				}
			}

			return collection.ToArray();
		} 
	}
}
