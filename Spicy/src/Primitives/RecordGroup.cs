/*
 * A record group maps to the recordgroups table and holds its member records and an optional
 * person ID. It checks members for nulls, lists their record IDs and distinct site IDs, finds a
 * member by record ID, and derives a small number from its own ID. The two ForQuery methods only
 * throw; their Column attributes are meant for query expressions and not for direct calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using IxlaNo.Data;
using IxlaNo.Validation;

namespace Spicy.Primitives
{
  [DataContract(Namespace = "http://recordindex.example")]
  [Table("recordgroups", "id")]
  public class RecordGroup : IValidatable, IKeyedConcept<Guid>
  {
    [DataMember(EmitDefaultValue = false)]
    [Column("id")]
    public Guid? ID
    {
      get { return _id; }
      set { _id = value; }
    }
    private Guid? _id;

    [DataMember(EmitDefaultValue = false)]
    [Column("id", "recordgroup_id", "recordgroupmembers", "record_id", "id")]
    public List<Record> Members
    {
      get { return _members; }
      set { _members = value; }
    }
    private List<Record> _members = new List<Record>();

    [DataMember(EmitDefaultValue = false)]
    [Column("person_id", "id")]
    public Guid? PersonID
    {
      get { return _personID; }
      set { _personID = value; }
    }
    private Guid? _personID;

    #region IValidatable Members

    public void Validate(IValidationSink sink)
    {
      // A null member list passes validation; only null entries inside a list are reported, one
      // error for each.
      if (Members != null)
      {
        foreach (Record member in Members)
        {
          if (member == null)
            sink.LogError("The collection RecordGroup.Members must not contain a null value");
        }
      }
    }

    #endregion

    public RecordGroup() { }

    public RecordGroup(Guid recordGroupID)
    {
      _id = recordGroupID;
    }

    public IEnumerable<Guid> GetDistinctSiteIDs()
    {
      // Lazy: site IDs are read from the member list when the result is enumerated, not when this
      // is called.
      return EnumerateSiteIDs().Distinct();
    }

    private IEnumerable<Guid> EnumerateSiteIDs()
    {
      foreach (Record record in _members)
        yield return record.SiteID;
    }

    /// <summary>
    /// Enumeration throws InvalidOperationException on reaching a member without an ID, because
    /// .Value is read.
    /// </summary>
    public IEnumerable<Guid> GetRecordIDs()
    {
      foreach (var record in _members)
        yield return record.ID.Value;
    }

    public Record GetRecordGroupMember(Guid recordID)
    {
      foreach (Record record in _members)
      {
        // Compares Guid? with Guid, so a member with no ID never matches.
        if (record.ID == recordID)
          return record;
      }

      return null;
    }

    public bool ContainsRecordID(Guid recordID)
    {
      return GetRecordGroupMember(recordID) != null;
    }

    public int GetIDDerivedRecordGroupNumber()
    {
      // The last four ID bytes are read big-endian into an int, reduced modulo 10,000,000 and made
      // non-negative, giving 0 to 9,999,999; bytes 00 00 01 00 give 256, and a top byte of 0x80 or
      // higher gives a negative int whose remainder is then negated.
      byte[] bytes = _id.Value.ToByteArray();
      int value = (bytes[12] << 24) | (bytes[13] << 16) | (bytes[14] << 8) | bytes[15];
      value %= 10000000;
      // Negated after the remainder, so int.MinValue cannot overflow back to itself.
      if (value < 0)
        value *= -1;
      return value;
    }

    [Column("id", "recordgroupone_id")]
    public IEnumerable<RecordGroupRelation> SimilarRecordGroupRelationsForQuery()
    {
      throw new ExpressionsOnlyException();
    }

    [Column("id", "recordgroup_id")]
    public IEnumerable<RecordGroupLock> LocksForQuery()
    {
      throw new ExpressionsOnlyException();
    }
  }
}
