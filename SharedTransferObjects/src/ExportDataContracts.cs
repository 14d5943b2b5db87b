/*
 * Defines the wire shapes for exchanging one intraoperative case and blinded identifier records.
 * IntraopCase carries scalar case fields, an embedded IntraopPatient, many DataTable sections and
 * lists of RegistryCaseInfo and RegistryCaseInfoDetails entries, all serialized through data
 * contract attributes. The three blinded-record classes nest in turn: a record holds identifiers,
 * and each identifier holds a hash plus permutation hashes scored by similarity. The
 * blinded-record classes carry only [Serializable], so a serializer handles them by their fields
 * rather than by DataMember attributes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Data;
using System.Data.Linq;
using System.Data.Linq.Mapping;
namespace SharedTransferObjects
{
  /// <summary>
  /// The Namespace URI becomes the XML namespace of the serialized elements, so a peer reading or
  /// writing this contract must use the same string; each class here has its own namespace.
  /// </summary>
  [Serializable, DataContract(Namespace = "https://www.case-registry.example/IntraopCase")]
  public class IntraopCase
  {
    /// <summary>
    /// IsRequired = true makes deserialization throw a SerializationException when the element is
    /// absent; on output the member is written even when it holds its type's default.
    /// </summary>
    [DataMember(IsRequired = true)]
    public string destination;

    [DataMember(IsRequired = true)]
    public int uploadStatus;

    [DataMember(IsRequired = true)]
    public Int32 modularity;

    [DataMember(IsRequired = true)]
    public Guid cyvavikCaseId;

    /// <summary>
    /// Because the contract uses public fields, each field name is also the element name on the
    /// wire, so renaming a field changes the contract unless DataMember sets a Name.
    /// </summary>
    [DataMember(IsRequired = true)]
    public string aimsCaseId;

    [DataMember(IsRequired = true)]
    public IntraopPatient cyvavikPatient;

    [DataMember]
    public string aimsEncounterId;

    [DataMember]
    public Decimal? aimsPatientAgeYears;

    /// <summary>
    /// Only the months value sets EmitDefaultValue = false: a null months value is left out of the
    /// XML entirely, while null years or weeks are written as nil elements.
    /// </summary>
    [DataMember(EmitDefaultValue = false)]
    public Decimal? aimsPatientAgeMonths;

    [DataMember]
    public Decimal? aimsPatientAgeWeeks;

    [DataMember(IsRequired = true)]
    public string aimsProcedureRoomName;

    /// <summary>
    /// Non-nullable decimals are always serialized, so an unassigned concept id goes out as 0
    /// rather than being omitted.
    /// </summary>
    [DataMember(IsRequired = true)]
    public decimal cyvavikProcedureRoomTypeConceptId;

    [DataMember]
    public string aimsAdmissionType;

    [DataMember(IsRequired = true)]
    public decimal cyvavikAdmissionTypeConceptId;

    [DataMember]
    public decimal? aimsScheduledDurationMinutes;

    [DataMember]
    public DateTime? aimsScheduledDt;

    [DataMember]
    public string aimsPrimaryProceduralService;

    [DataMember(IsRequired = true)]
    public decimal cyvavikPrimaryProceduralServiceConceptId;

    [DataMember]
    public string aimsProcedurePreferenceCardCd;

    [DataMember]
    public string aimsPreoperativeDiagnosisText;

    [DataMember]
    public string aimsScheduledProcedureText;

    [DataMember]
    public string aimsActualProcedureText;

    [DataMember]
    public string aimsDocumentationTemplateText;

    [DataMember]
    public string aimsDocumentationTemplateCd;

    /// <summary>
    /// Each DataTable is written with its schema as well as its rows, and a table without a
    /// TableName cannot be serialized, so every populated section needs one.
    /// </summary>
    [DataMember]
    public DataTable billingProcedures;

    [DataMember]
    public DataTable billingDiagnoses;

    [DataMember]
    public DataTable billingPayers;

    [DataMember]
    public DataTable billingModifiers;

    [DataMember]
    public DataTable intraopInputOutputs;

    [DataMember]
    public DataTable intraopInputOutputTotals;

    [DataMember]
    public DataTable intraopPhysiologic;

    [DataMember]
    public DataTable intraopMedications;

    [DataMember]
    public DataTable intraopSites;

    [DataMember]
    public DataTable intraopStaff;

    [DataMember]
    public DataTable intraopNotes;

    [DataMember]
    public DataTable intraopNoteDetails;

    [DataMember]
    public DataTable outcomes;

    [DataMember]
    public DataTable patientLabs;

    [DataMember]
    public DataTable preop;

    [DataMember]
    public DataTable preopDetails;

    [DataMember]
    public DataTable nsqipCaseForm;

    [DataMember]
    public DataTable nsqipConcurrentProcedures;

    [DataMember]
    public DataTable nsqipIntraopOccurrences;

    [DataMember]
    public DataTable nsqipOtherProcedures;

    [DataMember]
    public DataTable nsqipPostopOccurrences;

    [DataMember]
    public DataTable nsqipReturnCPTCode;

    /// <summary>
    /// The field name is used exactly as written as the element name, and a peer must match it.
    /// </summary>
    [DataMember]
    public DataTable nsqipRetrunICD9Code;

    [DataMember]
    public DataTable hospitalMortality;

    [DataMember]
    public DataTable registryCases;

    /// <summary>
    /// Either list may be null; it is then written as a nil element, not as an empty list.
    /// </summary>
    [DataMember]
    public List<RegistryCaseInfo> registryCaseInfo;

    [DataMember]
    public List<RegistryCaseInfoDetails> registryCaseInfoDetails;
  }

  [Serializable, DataContract(Namespace = "https://www.case-registry.example/IntraopPatient")]
  public class IntraopPatient
  {
    [DataMember(IsRequired = true)]
    public decimal cyvavikInstitutionId;

    [DataMember(IsRequired = true)]
    public Guid cyvavikPatientId;

    [DataMember(IsRequired = true)]
    public string aimsPatientId;

    [DataMember(IsRequired = true)]
    public string aimsSex;

    [DataMember]
    public string aimsRaceText;

    [DataMember(IsRequired = true)]
    public decimal cyvavikRaceConceptId;
  }

  [Serializable, DataContract(Namespace = "https://www.case-registry.example/RegistryCaseInfo")]
  public class RegistryCaseInfo
  {
    /// <summary>
    /// There is no parameterless constructor; data contract deserialization does not run
    /// constructors, so instances are still rebuilt from the XML.
    /// </summary>
    public RegistryCaseInfo(Decimal CyvavikRegistryId, string RegistryCaseId, string DocumentBaseName, string ColumnName, string ColumnDescription, string ValueScrubbed, string ValueDescription)
    {
      cyvavikRegistryId = CyvavikRegistryId;
      registryCaseId = RegistryCaseId;
      documentBaseName = DocumentBaseName;
      columnName = ColumnName;
      columnDescription = ColumnDescription;
      valueScrubbed = ValueScrubbed;
      valueDescription = ValueDescription;
    }

    [DataMember(IsRequired = true)]
    public decimal cyvavikRegistryId;

    [DataMember(IsRequired = true)]
    public string registryCaseId;

    [DataMember(IsRequired = true)]
    public string documentBaseName;

    [DataMember(IsRequired = true)]
    public string columnName;

    [DataMember]
    public string columnDescription;

    [DataMember(IsRequired = true)]
    public string valueScrubbed;

    [DataMember]
    public string valueDescription;
  }

  [Serializable, DataContract(Namespace = "https://www.case-registry.example/RegistryCaseInfoDetails")]
  public class RegistryCaseInfoDetails
  {
    /// <summary>
    /// The only member this class adds to RegistryCaseInfo's layout is rowNum, which lets entries
    /// that share the same registry case, document and column be told apart by row.
    /// </summary>
    public RegistryCaseInfoDetails(Decimal CyvavikRegistryId, string RegistryCaseId, string DocumentBaseName, int RowNum, string ColumnName, string ColumnDescription, string ValueScrubbed, string ValueDescription)
    {
      cyvavikRegistryId = CyvavikRegistryId;
      registryCaseId = RegistryCaseId;
      documentBaseName = DocumentBaseName;
      rowNum = RowNum;
      columnName = ColumnName;
      columnDescription = ColumnDescription;
      valueScrubbed = ValueScrubbed;
      valueDescription = ValueDescription;
    }

    [DataMember(IsRequired = true)]
    public decimal cyvavikRegistryId;

    [DataMember(IsRequired = true)]
    public string registryCaseId;

    [DataMember(IsRequired = true)]
    public string documentBaseName;

    [DataMember(IsRequired = true)]
    public int rowNum;

    [DataMember(IsRequired = true)]
    public string columnName;

    [DataMember]
    public string columnDescription;

    [DataMember(IsRequired = true)]
    public string valueScrubbed;

    [DataMember]
    public string valueDescription;
  }

  /// <summary>
  /// With no DataContract attribute, the serializer writes the compiler-generated backing fields of
  /// these auto-properties.
  /// </summary>
  [Serializable]
  public class CyvavikPermutation
  {
    public byte[] Hash { get; set; }

    public decimal Similarity { get; set; }
  }

  [Serializable]
  public class CyvavikBlindedIdentifier
  {
    /// <summary>
    /// The list is created here so callers can add permutations at once; deserialization restores
    /// the field from the data instead of running this constructor.
    /// </summary>
    public CyvavikBlindedIdentifier()
    {
      Permutations = new List<CyvavikPermutation>();
    }

    public string Type { get; set; }

    public byte[] Hash { get; set; }

    public List<CyvavikPermutation> Permutations { get; set; }
  }

  [Serializable]
  public class CyvavikBlindedRecord
  {
    /// <summary>
    /// As with the identifier class, the list starts out empty but not null, though the public
    /// setter can later replace it with null.
    /// </summary>
    public CyvavikBlindedRecord()
    {
      Identifiers = new List<CyvavikBlindedIdentifier>();
    }

    public List<CyvavikBlindedIdentifier> Identifiers { get; set; }
  }
}
