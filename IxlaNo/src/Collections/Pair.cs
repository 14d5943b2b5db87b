/*
 * Holds two values of independent types as a mutable pair with value equality. Equals(object), the
 * typed Equals and the == operator all end in the per-component AreEqual check. GetHashCode
 * combines the same components, so equal pairs hash alike. A pair can also be built from a
 * KeyValuePair, by constructor or explicit cast.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Collections
{
    [DataContract()]
    [System.Obsolete("Use Tuple instead.")]
    public class Pair<TFirst, TSecond> : System.IEquatable<Pair<TFirst, TSecond>>
    {
        private TFirst _first;
        private TSecond _second;

        public Pair()
        {
        }

        public Pair(TFirst first, TSecond second)
        {
            _first = first;
            _second = second;
        }

        public Pair(System.Collections.Generic.KeyValuePair<TFirst, TSecond> kvPair)
        {
            _first = kvPair.Key;
            _second = kvPair.Value;
        }

        public static explicit operator Pair<TFirst, TSecond>(System.Collections.Generic.KeyValuePair<TFirst, TSecond> kvPair)
        {
            return new Pair<TFirst, TSecond>(kvPair);
        }

        public override int GetHashCode()
        {
            int hashCode = 0;
            // Null components contribute nothing, and XOR ignores order, so (1,2) and (2,1)
            // collide; equal ints cancel, so (5,5) hashes to 0.
            if (_first != null) hashCode = hashCode ^ _first.GetHashCode();
            if (_second != null) hashCode = hashCode ^ _second.GetHashCode();

            return hashCode;
        }

        public override bool Equals(object obj)
        {
            // A null argument or one of another type becomes null here, which the typed overload
            // reports as unequal.
            return Equals(obj as Pair<TFirst, TSecond>);
        }

        public bool Equals(Pair<TFirst, TSecond> other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (ReferenceEquals(other, null)) return false;

            return AreEqual(First, other.First) && AreEqual(Second, other.Second);
        }

        private bool AreEqual<T>(T lhs, T rhs)
        {
            // Two nulls count as equal, and a null left side against a non-null right is unequal;
            // boxed value types never share a reference, so they fall through to Equals.
            if (ReferenceEquals(lhs, rhs)) return true;
            if (ReferenceEquals(lhs, null)) return false;

            return lhs.Equals(rhs);
        }

        public static bool operator ==(Pair<TFirst, TSecond> lhs, Pair<TFirst, TSecond> rhs)
        {
            // Two null operands are equal, and a null left side against a non-null right is
            // unequal.
            if (ReferenceEquals(lhs, rhs)) return true;
            if (ReferenceEquals(lhs, null)) return false;

            return lhs.Equals(rhs);
        }

        public static bool operator !=(Pair<TFirst, TSecond> lhs, Pair<TFirst, TSecond> rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// The hash follows the current components, so changing First or Second on a pair held as a
        /// hash key leaves it under its old hash.
        /// </summary>
        [DataMember()]
        public TFirst First
        {
            get { return _first; }
            set { _first = value; }
        }

        [DataMember()]
        public TSecond Second
        {
            get { return _second; }
            set { _second = value; }
        }
    }
}
