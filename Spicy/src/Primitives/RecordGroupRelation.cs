/*
 * A relation between two record groups, stored in recordgrouprelations with a score and a type,
 * plus its natural key made of the two group IDs. The pair is kept in a fixed order: SetGroupIDs
 * swaps the IDs so that the smaller Guid by Guid.CompareTo is RecordGroupOneID, and each ID
 * property setter rejects an empty value or one that breaks that order. Each setter checks against
 * the current other ID, which starts empty, so setting the two properties one after another works
 * only when the values already arrive in order. The natural key compares both IDs for equality and
 * sorts them with SqlCompareTo.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Runtime.Serialization;
using IxlaNo.Data;
using IxlaNo.GeneratedCodeHelpers;
using IxlaNo.Validation;

namespace Spicy.Primitives
{
  [DataContract(Namespace = "http://recordindex.example")]
  [Table("recordgrouprelations", "id")]
  public class RecordGroupRelation : IValidatable, IKeyedConcept<Guid>, INaturalKeyedConcept<RecordGroupRelationNaturalKey>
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
    [Column("score")]
    public decimal Score
    {
      get { return _score; }
      set { _score = value; }
    }
    private decimal _score;

    [DataMember(EmitDefaultValue = false)]
    [Column("recordgroupone_id", "id")]
    public Guid RecordGroupOneID
    {
      get
      {
        return GetRecordGroupOneIDValue();
      }
      set
      {
        SetRecordGroupOneIDValue(value);
      }
    }

    /// <summary>
    /// Looks the group up through the manager on every call; nothing is cached here.
    /// </summary>
    [Column("recordgroupone_id", "id")]
    public RecordGroup RecordGroupOne(IRecordGroupManager manager)
    {
      if (manager == null)
        throw new ArgumentNullException("manager");

      return manager.GetRecordGroup(RecordGroupOneID);
    }

    [DataMember(EmitDefaultValue = false)]
    [Column("recordgrouptwo_id", "id")]
    public Guid RecordGroupTwoID
    {
      get
      {
        return GetRecordGroupTwoIDValue();
      }
      set
      {
        SetRecordGroupTwoIDValue(value);
      }
    }

    [Column("recordgrouptwo_id", "id")]
    public RecordGroup RecordGroupTwo(IRecordGroupManager manager)
    {
      if (manager == null)
        throw new ArgumentNullException("manager");

      return manager.GetRecordGroup(RecordGroupTwoID);
    }

    [DataMember(EmitDefaultValue = false)]
    [Column("relationtype")]
    public RecordGroupRelationType RelationType
    {
      get { return _relationType; }
      set { _relationType = value; }
    }
    private RecordGroupRelationType _relationType;

    #region IValidatable Members

    public void Validate(IValidationSink sink)
    {
      // The setters already refuse Guid.Empty, so these errors show up only for a relation whose
      // IDs were never set.
      if (RecordGroupOneID == default(Guid))
        sink.LogError("RecordGroupRelation.RecordGroupOneID cannot be null");

      if (RecordGroupTwoID == default(Guid))
        sink.LogError("RecordGroupRelation.RecordGroupTwoID cannot be null");
    }

    #endregion

    #region INaturalKeyedConcept<RecordGroupRelationNaturalKey> Members

    /// <summary>
    /// A new key is built on each read from the already ordered IDs, so relations over the same two
    /// groups give equal keys whatever order the IDs were given in.
    /// </summary>
    public RecordGroupRelationNaturalKey NaturalKey
    {
      get
      {
        return new RecordGroupRelationNaturalKey
        {
          RecordGroupOneID = RecordGroupOneID,
          RecordGroupTwoID = RecordGroupTwoID
        };
      }
    }

    #endregion

    #region RecordGroupRelation

    public RecordGroupRelation() { }

    /// <summary>
    /// The argument order does not matter, because SetGroupIDs sorts the IDs.
    /// </summary>
    public RecordGroupRelation(Guid recordGroupIDOne, Guid recordGroupIDTwo, RecordGroupRelationType recordGroupRelationType, decimal score)
    {
        SetGroupIDs(recordGroupIDOne, recordGroupIDTwo);
        RelationType = recordGroupRelationType;
        Score = score;
    }

    /// <summary>
    /// Sets both fields together and bypasses the property setters, so a new pair can replace the
    /// old one without tripping the order check on each property. For example, with One = A, Two =
    /// B and A &lt; B, setting One alone to a C greater than B throws, but SetGroupIDs(C, B) stores
    /// B as One and C as Two.
    /// </summary>
    public void SetGroupIDs(Guid recordGroupIDOne, Guid recordGroupIDTwo)
    {
      if (recordGroupIDOne == Guid.Empty)
        throw new ArgumentException("recordGroupIDOne");
      if (recordGroupIDTwo == Guid.Empty)
        throw new ArgumentException("recordGroupIDTwo");
      // A group cannot relate to itself.
      if (recordGroupIDOne == recordGroupIDTwo)
        throw new ArgumentException("recordGroupIDOne and Two must not be equal");

      if (CheckRelationOrderConstraint(recordGroupIDOne, recordGroupIDTwo))
      {
        _recordGroupOneID = recordGroupIDOne;
        _recordGroupTwoID = recordGroupIDTwo;
      }
      else
      {
        _recordGroupOneID = recordGroupIDTwo;
        _recordGroupTwoID = recordGroupIDOne;
      }
    }

    /// <summary>
    /// Both fields start as Guid.Empty, which the order check treats as not yet set.
    /// </summary>
    private Guid _recordGroupOneID;
    private Guid _recordGroupTwoID;

    public Tuple<Guid, Guid> GetRecordGroupIDPair()
    {
      return new Tuple<Guid,Guid>(RecordGroupOneID, RecordGroupTwoID);
    }

    public bool ContainsRecordGroup(Guid recordGroupID)
    {
      return RecordGroupOneID == recordGroupID || RecordGroupTwoID == recordGroupID;
    }

    /// <summary>
    /// Throws ArgumentException when the given ID is neither end of the relation.
    /// </summary>
    public Guid GetRelatedRecordGroup(Guid recordGroupID)
    {
      if (RecordGroupOneID == recordGroupID)
        return RecordGroupTwoID;

      if (RecordGroupTwoID == recordGroupID)
        return RecordGroupOneID;

      throw new ArgumentException("recordGroupID");
    }

    /// <summary>
    /// Both relations keep their IDs in the same fixed order, so comparing One with One and Two
    /// with Two is enough; ID is ignored, while type and score must match.
    /// </summary>
    public bool IsEquivalentRelation(RecordGroupRelation other)
    {
      if (ReferenceEquals(this, other))
        return true;
      if (other == null)
        return false;

      return
        (RecordGroupOneID == other.RecordGroupOneID) &&
        (RecordGroupTwoID == other.RecordGroupTwoID) &&
        (RelationType == other.RelationType) &&
        (Score == other.Score);
    }

    /// <summary>
    /// An empty ID on either side passes, so on a fresh relation the first ID set through a
    /// property is always accepted; otherwise One must sort strictly before Two.
    /// </summary>
    private static bool CheckRelationOrderConstraint(Guid recordGroupIDOne, Guid recordGroupIDTwo)
    {
      if (recordGroupIDOne == Guid.Empty)
        return true;
      if (recordGroupIDTwo == Guid.Empty)
        return true;
      return recordGroupIDOne.CompareTo(recordGroupIDTwo) < 0;
    }

    #endregion

    #region Properties

    private Guid GetRecordGroupOneIDValue()
    {
      return _recordGroupOneID;
    }

    private void SetRecordGroupOneIDValue(Guid value)
    {
      if (value == Guid.Empty)
        throw new ArgumentException("value");

      // Checked against the current Two, so moving One past Two must go through SetGroupIDs.
      if (!CheckRelationOrderConstraint(value, RecordGroupTwoID))
        throw new ArgumentException(string.Format("value violates order constraint '{0}' '{1}'", value, RecordGroupTwoID));

      _recordGroupOneID = value;
    }

    private Guid GetRecordGroupTwoIDValue()
    {
      return _recordGroupTwoID;
    }

    private void SetRecordGroupTwoIDValue(Guid value)
    {
      if (value == Guid.Empty)
        throw new ArgumentException("value");

      // Checked against the current One, so moving Two below One must go through SetGroupIDs.
      if (!CheckRelationOrderConstraint(RecordGroupOneID, value))
        throw new ArgumentException(string.Format("value violates order constraint '{0}' '{1}'", RecordGroupOneID, value));

      _recordGroupTwoID = value;
    }

    #endregion
  }

  /// <summary>
  /// Value key of a relation: the two group IDs compared in their stored order, so a key for (A, B)
  /// differs from one for (B, A).
  /// </summary>
  [DataContract]
  public class RecordGroupRelationNaturalKey : IEquatable<RecordGroupRelationNaturalKey>, IComparable<RecordGroupRelationNaturalKey>, IValidatable
  {
    [DataMember]
    public Guid RecordGroupOneID { get; set; }

    [DataMember]
    public Guid RecordGroupTwoID { get; set; }

    #region IValidatable Members

    public void Validate(IValidationSink sink)
    {
      if (EqualityComparer<Guid>.Default.Equals(RecordGroupOneID, default(Guid)))
        sink.LogError("RecordGroupRelationNaturalKey.RecordGroupOneID cannot be default(Guid)");

      if (EqualityComparer<Guid>.Default.Equals(RecordGroupTwoID, default(Guid)))
        sink.LogError("RecordGroupRelationNaturalKey.RecordGroupTwoID cannot be default(Guid)");
    }

    #endregion

    #region Equals(object obj)

    public override bool Equals(object obj)
    {
      if (obj == null)
        return false;
      if (ReferenceEquals(this, obj))
        return true;
      // Requires an exact type match, so an instance of a derived type never equals this key
      // through the object overload.
      if (obj.GetType() != GetType())
        return false;
      return Equals(obj as RecordGroupRelationNaturalKey);
    }

    #endregion

    #region Equals(RecordGroupRelationNaturalKey other)

    public bool Equals(RecordGroupRelationNaturalKey other)
    {
      if (other == null)
        return false;
      if (ReferenceEquals(this, other))
        return true;

      if (RecordGroupOneID != other.RecordGroupOneID)
        return false;

      if (RecordGroupTwoID != other.RecordGroupTwoID)
        return false;

      return true;
    }

    #endregion

    #region GetHashCode()

    public override int GetHashCode()
    {
      // The seed 0 * 397 is zero, so this is One's hash times 397 XOR Two's hash; the
      // multiplication makes swapped pairs hash differently in general.
      return unchecked(((0 * 397) ^ RecordGroupOneID.GetHashCode()) * 397 ^ RecordGroupTwoID.GetHashCode());
    }

    #endregion

    #region CompareTo(RecordGroupRelationNaturalKey other)

    /// <summary>
    /// Compare with other using the SQL collation rules defined by the RecordGroupRelationNaturalKey related concept.
    /// </summary>
    public int CompareTo(RecordGroupRelationNaturalKey other)
    {
      // A null other sorts before this key.
      if (other == null)
        return 1;

      int comparison = 0;

      // Group one decides the order; group two only breaks ties.
      if ((comparison = RecordGroupOneID.SqlCompareTo(other.RecordGroupOneID)) != 0)
        return comparison;

      comparison = RecordGroupTwoID.SqlCompareTo(other.RecordGroupTwoID);
      return comparison;
    }

    #endregion
  }
}
