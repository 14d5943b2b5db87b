/*
 * Optional function applied to a column before sorting, serializable as a data contract.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
    [DataContract]
    public enum SortColumnFunction
    {
        [EnumMember]
        None,

        [EnumMember]
        ToNumeric
    }
}
