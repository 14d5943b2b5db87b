using System;
using System.Runtime.Serialization;
using IxlaNo.Data;

namespace Spicy.Primitives
{
  /// <summary>
  /// A member of a record group, one row of the records table. Two instances are equal when
  /// their IDs are, so sets of records built from separate batches line up.
  /// </summary>
  [DataContract(Namespace = "http://recordindex.example")]
  [Table("records", "id")]
  public class Record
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
    public Guid SiteID
    {
      get { return _siteID; }
      set { _siteID = value; }
    }
    private Guid _siteID;

    public override bool Equals(object obj)
    {
      Record other = obj as Record;
      if (other == null)
        return false;
      return _id == other._id;
    }

    public override int GetHashCode()
    {
      return _id.GetHashCode();
    }
  }
}
