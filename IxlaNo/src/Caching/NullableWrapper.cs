/*
 * Wraps a nullable value type so that null takes part in ordering and equality as a value of its
 * own.
 */
using System;

namespace IxlaNo.Caching
{
	public class NullableWrapper<T> : IComparable<NullableWrapper<T>>, IEquatable<NullableWrapper<T>> where T : struct, IComparable<T>
	{
		private T? _t;

		public NullableWrapper(T? t)
		{
			_t = t;
		}

		public bool Equals(NullableWrapper<T> other)
		{
			if (other == null) return false;
			// Two nulls are equal here, matching CompareTo returning 0 for them and their equal
			// hash codes.
			return _t.Equals(other._t);
		}

		public int CompareTo(NullableWrapper<T> other)
		{
			// Null sorts before any value: wrapper(null) against wrapper(5) gives -1, two nulls
			// give 0, and a null reference to compare with gives 1.
			if (other == null) return 1;
			if (!_t.HasValue && !other._t.HasValue) return 0;
			if (!_t.HasValue && other._t.HasValue) return -1;
			if (_t.HasValue && !other._t.HasValue) return 1;
			return _t.Value.CompareTo(other._t.Value);
		}

		public override bool Equals(object obj)
		{
			if (!(obj is NullableWrapper<T>)) return false;
			return Equals((NullableWrapper<T>)obj);
		}

		public override int GetHashCode()
		{
			return _t.GetHashCode();
		}
	}
}
