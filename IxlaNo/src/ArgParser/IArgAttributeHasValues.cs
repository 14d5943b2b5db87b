/*
 * Exposes a settable list of possible values for an argument attribute.
 */
using System;

namespace IxlaNo.ArgParser
{
	public interface IArgAttributeHasValues
	{
		String[] PossibleValues { get; set; }
	}
}
