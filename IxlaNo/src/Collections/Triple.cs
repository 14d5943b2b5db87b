/*
 * Holds three values as a mutable triple with value equality. The typed Equals compares each
 * component through AreEqual, and GetHashCode XORs the non-null components, so equal triples hash
 * alike. First, Second and Third are serialization data members.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Collections
{
    [DataContract()]
    [System.Obsolete("Use Tuple instead.")]
    public class Triple<TFirst, TSecond, TThird> : System.IEquatable<Triple<TFirst, TSecond, TThird>>
    {
        private TFirst _first;
        private TSecond _second;
        private TThird _third;

        public Triple()
        {
        }

        public Triple(TFirst first, TSecond second, TThird third)
        {
            _first = first;
            _second = second;
            _third = third;
        }

        public override int GetHashCode()
        {
            int hashCode = 0;
            if (_first != null) hashCode = hashCode ^ _first.GetHashCode();
            if (_second != null) hashCode = hashCode ^ _second.GetHashCode();
            // XOR ignores order, so (1,2,3) and (3,2,1) collide, and two equal int components
            // cancel out.
            if (_third != null) hashCode = hashCode ^ _third.GetHashCode();

            return hashCode;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Triple<TFirst, TSecond, TThird>);
        }

        public bool Equals(Triple<TFirst, TSecond, TThird> other)
        {
            // Triple declares no == operator, so this is a plain reference check against null.
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;

            return AreEqual(First, other.First) && AreEqual(Second, other.Second) && AreEqual(Third, other.Third);
        }

        private bool AreEqual<T>(T lhs, T rhs)
        {
            // Two nulls count as equal, and a null left side against a non-null right is unequal.
            if (ReferenceEquals(lhs, rhs)) return true;
            if (ReferenceEquals(lhs, null)) return false;

            return lhs.Equals(rhs);
        }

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

        /// <summary>
        /// Changing any component changes the hash, so a triple held as a hash key keeps its old
        /// hash.
        /// </summary>
        [DataMember()]
        public TThird Third
        {
            get { return _third; }
            set { _third = value; }
        }
    }
}
