using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.ServiceModel;
using System.Collections.Generic;
using Spicy.Primitives;

namespace Spicy.Primitives
{
    #region Index interfaces

    /// <summary>
    /// The namespace and ConfigurationName are part of the WCF contract. Changing them breaks
    /// existing clients and endpoint configuration.
    /// </summary>
    [ServiceContract(Namespace = "http://records.example", ConfigurationName = "Spicy.Primitives.IExternalIndex")]
    public interface IExternalIndex
    {
        [OperationContract]
        IEnumerable<RecordInfo> GetRemoteRecordInfos(IEnumerable<Guid> recordIDs);
    }

    [ServiceContract(Namespace = "http://records.example", ConfigurationName = "Spicy.Primitives.IInternalIndex")]
    public interface IInternalIndex
    {
        /// <summary>
        /// startIndex and maxRows page the results. minRecords and minRelations filter groups by
        /// their counts.
        /// </summary>
        [OperationContract]
        RecordGroupInfosPage GetRecordGroupInfosPage(IEnumerable<FieldFilter> fieldFilters, int minRecords, int minRelations, int startIndex, int maxRows);

        [OperationContract]
        ICollection<RecordGroupRelation> GetRecordGroupRelations(Guid recordGroupID);

        [OperationContract]
        RecordGroup GetRecordGroup(Guid recordGroupID);

        [OperationContract]
        ICollection<RecordInfo> GetRecordInfos(IEnumerable<Record> records);

        [OperationContract]
        ICollection<SiteLookupInfo> GetSiteLookupInfos();

        [OperationContract]
        ICollection<ManualReviewLink> GetManualReviewLinks(Guid recordId);
    }

    [ServiceContract(Namespace = "http://records.example", ConfigurationName = "Spicy.Primitives.ILocalIndex")]
    public interface ILocalIndex
    {
        [OperationContract]
        RecordGroupInfosPage GetRecordGroupInfosPage(IEnumerable<FieldFilter> fieldFilters, int minRecordCount, int minRelationCount, int startIndex, int maxRows);

        [OperationContract]
        ICollection<RecordGroupRelation> GetRecordGroupRelations(Guid recordGroupID);

        [OperationContract]
        RecordGroup GetRecordGroup(Guid recordGroupID);

        /// <summary>
        /// errorOnUnmappedTerms selects whether unmapped terms make the call fail.
        /// </summary>
        [OperationContract]
        ICollection<RecordInfo> GetRecordInfos(IEnumerable<Guid> recordIDs, bool errorOnUnmappedTerms);

        /// <summary>
        /// A signal to the index that the BRI sync is offically done and the record groups are set up as the BRI server wants them.  This will typically unlock all
        /// record groups that were part of the synchronization.  This does not mean that the index has nothing more to do from the BRI sync.  For instance, manual review
        /// updates may take longer to send.  The record groups will remain unlocked even after the manual review updates are sent (if that data is still in the
        /// data queue).
        /// </summary>
        /// <param name="briSynchronizationID">The ID of the sync that the calling BRI just completed.</param>
        [OperationContract]
        void UnlockRecordGroups(Guid briSynchronizationID);

        /// <summary>
        /// Client to Spicy.Server call for applying record group mutations when a Spicy index is local to the BRI.
        /// </summary>
        /// <param name="mutations">aggregated mutations collection to be sent to the index</param>
        /// <param name="currentAsOf">the currentAsOf time of the mutations</param>
        [OperationContract]
        void ApplyRecordGroupMutations(RecordGroupMutations mutations, long currentAsOf);

    }

    [ServiceContract(Namespace = "http://records.example", ConfigurationName = "Spicy.Primitives.IIndexRequest")]
    public interface IIndexRequest
    {
        #region try method

        /// <summary>
        /// Add or update a single record
        /// </summary>
        [OperationContract]
        void AddUpdateRecord(Guid recordID, string dataSource, Field[] fields, Guid recordGroupID, int priority);

        [OperationContract]
        void AddUpdateBlindedRecord(BlindedRecord record, string dataSource, Guid recordGroupID, int priority);

        #endregion

        [OperationContract]
        void DeleteRecord(Guid recordID, int priority);

        [OperationContract]
        RecordGroup GetRecordGroupFromRecordID(Guid recordID);

        [OperationContract]
        List<LinkedRecord> GetLinkedRecordsFromFields(Field[] fields);

        [OperationContract]
        List<LinkedRecord> GetLinkedRecords(BlindedRecord record);

        [OperationContract]
        void ApplyLinkingGuidance(LinkingGuidanceBatch guidance);

        [OperationContract]
        ICollection<ManualReviewLink> GetManualReviewLinks(Guid recordId);
    }

    [ServiceContract(Namespace = "http://records.example", ConfigurationName = "Spicy.Primitives.IIndexResponse")]
    public interface IIndexResponse
    {
        /// <summary>
        /// Send record group mutations back to a blinded record index or index.
        /// </summary>
        /// <param name="recordGroupMutations">aggregated mutations collection to be sent to the index as an update</param>
        /// <param name="currentAsOf">the currentAsOf time of the mutations</param>
        [OperationContract]
        void SendRecordGroupMutations(RecordGroupMutations recordGroupMutations, long currentAsOf);
        
    }

    /// <summary>
    /// ConfigurationName differs from IIndexRequest's, so each contract resolves to its own endpoint
    /// configuration name.
    /// </summary>
    [ServiceContract(Namespace = "http://records.example", ConfigurationName = "Spicy.Primitives.IBlindedRecordIndex")]
    public interface IBlindedRecordIndex
    {
        #region try method

        /// <summary>
        /// Add a single record
        /// </summary>
        [OperationContract]
        void AddRecord(Guid siteID, string dataSource, BlindedRecord record, Guid recordGroupID, int priority);

        #endregion

        [OperationContract]
        void DeleteRecord(Guid siteID, Guid recordID, int priority);

        [OperationContract]
        RecordGroup GetRecordGroupFromRecordID(Guid siteID, Guid recordID);

        [OperationContract]
        List<LinkedRecord> GetLinkedRecords(BlindedRecord record);

        [OperationContract]
        void ApplyLinkingGuidance(LinkingGuidanceBatch guidance);

        [OperationContract]
        ICollection<ManualReviewLink> GetManualReviewLinks(Guid recordId);
    }

    [ServiceContract(Namespace = "http://records.example", ConfigurationName = "Spicy.Primitives.IEntityLookup")]
    public interface IEntityLookup
    {
        [OperationContract]
        SecureWebServiceLookupInfo GetIndexRequestServiceLookupInfo();

        [OperationContract]
        SecureWebServiceLookupInfo GetBlindedRecordIndexServiceLookupInfo();

        [OperationContract]
        SiteLookupInfo GetSiteLookupInfoByDistinguishedName(string distinguishedName);

        [OperationContract]
        SiteLookupInfo GetSiteLookupInfoBySiteID(Guid siteID);

        [OperationContract]
        SiteLookupInfo[] GetSiteLookupInfos();
    }

    [ServiceContract(Namespace = "http://records.example")]
    public interface IRecordGroupManager
    {
        [OperationContract]
        Record GetRecord(Guid recordID);

        [OperationContract]
        Record[] GetRecords(Guid[] recordIDs);

        [OperationContract]
        RecordGroup GetRecordGroup(Guid recordGroupID);

        [OperationContract]
        RecordGroup[] GetRecordGroups(Guid[] recordGroupIDs);

        [OperationContract]
        RecordGroup GetRecordGroupByRecordID(Guid recordID);

        [OperationContract]
        RecordGroup[] GetRecordGroupsByRecordID(Guid[] recordIDs);

        [OperationContract]
        RecordGroup GetRecordGroupByPersonID(Guid personID);

        [OperationContract]
        RecordGroup[] GetRecordGroupsByPersonID(Guid[] personIDs);

        [OperationContract]
        RecordGroupNeighborhood GetRecordGroupNeighborhood(Guid recordGroupID);

        [OperationContract]
        RecordGroupNeighborhood[] GetRecordGroupNeighborhoods(Guid[] recordGroupIDs);

        [OperationContract]
        RecordGroupNeighborhood GetRecordGroupNeighborhoodByRecordID(Guid recordID);

        [OperationContract]
        RecordGroupNeighborhood[] GetRecordGroupNeighborhoodsByRecordID(Guid[] recordIDs);

        [OperationContract]
        void ApplyRecordGroupMutations(RecordGroupMutations mutations);
    }

    #endregion

    #region algorithm interfaces

    /// <summary>
    /// XmlEnum values are the XmlSerializer wire form. EnumMember without a Value makes
    /// DataContract send the member name, so renaming a member breaks the DataContract wire form.
    /// </summary>
    [DataContract]
    public enum LinkType
    {
        [XmlEnum("0")]
        [EnumMember]
        NoMatch,
        [XmlEnum("1")]
        [EnumMember]
        Possible,
        [XmlEnum("2")]
        [EnumMember]
        Definite
    }

    /// <summary>
    /// No serialization attributes are present, so XmlSerializer writes member names.
    /// </summary>
    public enum LinkReview
    {
        Unreviewed,
        Link,
        NonLink
    }

    [DataContract]
    public enum LinkingGuidanceStrength
    {
        [XmlEnum("0")]
        [EnumMember]
        Weak,
        [XmlEnum("1")]
        [EnumMember]
        Strong
    }

    /// <summary>
    /// Both serializers send the digits "0" to "2". Members can be renamed, but the values must not
    /// change.
    /// </summary>
    [DataContract]
    public enum RecordGroupRelationType
    {
        [XmlEnum("0")]
        [EnumMember(Value = "0")]
        None,
        [XmlEnum("1")]
        [EnumMember(Value = "1")]
        Similar,
        [XmlEnum("2")]
        [EnumMember(Value = "2")]
        Different
    }

    /// <summary>
    /// Serialized by member name only, so renaming a member breaks callers.
    /// </summary>
    [DataContract]
    public enum MutatorActionType
    {
        [EnumMember]
        Merge,
        [EnumMember]
        MarkDifferent,
        [EnumMember]
        NoAction
    }

    /// <summary>
    /// The wire values are strings of digits for both serializers. Keep them stable when adding
    /// members.
    /// </summary>
    [DataContract]
    public enum DataSharingPolicy
    {
        [XmlEnum("0")]
        [EnumMember(Value = "0")]
        Default,
        [XmlEnum("1")]
        [EnumMember(Value = "1")]
        AllData,
        [XmlEnum("2")]
        [EnumMember(Value = "2")]
        RecordDataOnly,
        [XmlEnum("3")]
        [EnumMember(Value = "3")]
        NoData
    }

    /// <summary>
    /// Only XmlSerializer numbers are set. The enum has no DataContract, so it does not appear on
    /// WCF data-contract messages as its own type.
    /// </summary>
    public enum AnnotationType
    {
        [XmlEnum("0")]
        Deny,
        [XmlEnum("1")]
        Allow,
        [XmlEnum("2")]
        Unreviewed
    }

    public enum MembershipStatus
    {
        NonMember,
        Definite
    }

    public enum IdentifierCategory
    {
        Alpha,
        AlphaNumeric,
        Numeric,
        Date
    }

    /// <summary>
    /// These names are used as macro keys in string comparisons, so their exact spelling matters.
    /// </summary>
    public static class KnownRecordLinkingMacros
    {
        public const string AddressScore = "AddressScore";
        public const string MinAddressPhoneScore = "MinAddressPhoneScore";
        public const string MaxAddressPhoneScore = "MaxAddressPhoneScore";
    }

    public interface IPairwiseLink
    {
        Guid RecordIDOne { get; }
        Guid RecordIDTwo { get; }
        LinkScore LinkScore { get; }
        LinkType LinkType { get; }
        LinkingGuidanceStrength Strength { get; }
    }

    public interface IManualReviewLinkStore
    {
        void PersistLinks(List<ManualReviewLink> links);
        void DeleteLinks(Guid recordID);
        void DeleteLinks(List<Guid> manualReviewLinkIds);
        List<ManualReviewLink> GetLinks(Guid recordID);
    }

    #endregion
}

namespace Spicy.Standardization
{
    #region tokens

    public interface IStandardizer
    {
        Field[] Standardize(Field inputField);
    }

    public enum PhoneTokenType
    {
        AreaCode,
        AreaCodePrefix,
        CountryCode,
        Extension,
        Exchange,
        SubscriberNumber,
        PhoneNumber,
    }

    public enum PostalCodeTokenType
    {
        ZipCode,
        ZipCodeExtension,
        PostalCode
    }

    public enum PersonTokenType
    {
        LastName,
        FirstName,
        MiddleName
    }

    public enum StringDirection
    {
        Left,
        Right
    }
    #endregion
}

namespace Spicy.Standardization.StreetParsing
{
    /// <summary>
    /// Each member is a single bit in a ushort, so token kinds can be combined and tested with
    /// bitwise AND. Keep new values to unused powers of two.
    /// </summary>
    [Flags]
    public enum StreetTokenType : ushort
    {
        None = 0,
        StreetNumber = 0x1,        // e.g. 8170
        StreetName = 0x2,          // e.g., MAIN
        StreetType = 0x4,          // e.g., AVE, BLVD, RD
        PO = 0x8,                  // e.g., POST OFFICE BOX
        POBoxNumber = 0x10,        // e.g., 123
        Ordinal = 0x20,            // e.g., SOUTH
        UnitType = 0x40,           // e.g., APT, STE
        UnitNumber = 0x80,         // e.g., 4001
        StreetNumberAlpha = 0x100, // e.g., A, B
        UnitNumberAlpha = 0x200,   // e.g., B-12
        StreetFraction = 0x400,    // e.g., 1/2
        HighwayPrefix = 0x800,     // e.g., HWY, INTERSTATE, US
        HighwayNumber = 0x1000,     // e.g., 601, 495

        /// <summary>
        /// The top bit of the ushort is used here, so no higher flag fits this underlying type.
        /// </summary>
        JustForGoodChar = 0x8000,
    }

    public interface IStreetTokenFunctor
    {
        bool Match(StreetToken token);
    }

    /// <summary>
    /// A customizable match token routine.
    /// When in the "match expressions" of a rule, this is how to look for almost any
    /// type of street token.
    /// </summary>

    public delegate bool MatchTokenDelegate(StreetToken token);

    /// <summary>
    /// distance is the largest edit distance that still counts as a match.
    /// </summary>
    public delegate bool EditDistanceNoMoreThanDelegate(StreetToken token, int distance);
}
