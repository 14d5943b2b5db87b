using System.Runtime.Serialization;

namespace IxlaNo.Tasks
{
	/// <summary>
	/// A task with patient and/or encounter identifiers.
	/// </summary>
	[DataContract(Namespace = "http://ixlano.com")]
	public class TaskWithIdentifiers : Task
	{
		/// <summary>
		/// Optional patient and/or encounter identifiers.
		/// </summary>
		[DataMember]
		public PatientAndEncounterIdentifier[] PatientAndEncounterIdentifiers { get; set; }
	}

	/// <summary>
	/// At most, one combination of patient and encounter id values or alternate identifiers.
	/// </summary>
	[DataContract(Namespace = "http://ixlano.com")]
	public class PatientAndEncounterIdentifier
	{
		/// <summary>
		/// The authority that assigned the patientIdentifier.
		/// </summary>
		[DataMember]
		public string PatientRecordAuthorityCode { get; set; }

		/// <summary>
		/// The identifier of the patient.
		/// </summary>
		[DataMember]
		public string PatientIdentifier { get; set; }

		/// <summary>
		/// The identifier of the encounter.
		/// </summary>
		[DataMember]
		public string EncounterIdentifier { get; set; }
	}
}
