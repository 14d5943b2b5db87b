/*
 * Sort direction, marked for data-contract serialization.
 */
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
    [DataContract]
    public enum OrderByType
    {
        [EnumMember]
        Ascending,

        [EnumMember]
        Descending,
    }
}
