/*
 * Kind of change applied to data, serialized as a WCF enum; None is zero.
 */
namespace IxlaNo.Data
{
	using System.Runtime.Serialization;

	[DataContract]
	public enum ActionTaken
	{
        [EnumMember]
		None = 0,
        [EnumMember]
		Add = 1,
        [EnumMember]
		Update = 2,
        [EnumMember]
		Delete = 3,
        [EnumMember]
		Annihilate = 4
	}
}
