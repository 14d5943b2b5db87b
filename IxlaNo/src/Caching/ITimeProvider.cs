/*
 * Abstracts the clock behind a method returning the current UTC time.
 */
using System;

namespace IxlaNo.Caching
{
	public interface ITimeProvider
	{
		DateTime GetUtcNow();
	}
}
