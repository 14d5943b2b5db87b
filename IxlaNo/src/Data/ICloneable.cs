/*
 * Typed clone; covariance lets a derived-type cloner serve as a base-type one.
 */
using System;


namespace IxlaNo.Data
{
	public interface ICloneable<out T>
	{
		T Clone();
	}
}
