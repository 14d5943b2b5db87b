/*
 * Defines shared types of the record index: a per-site set of task dispatchers, data contract
 * shapes for lookups, records and record groups, a per-thread holder of the caller's distinguished
 * name, and the value types Field and LinkScore. The dispatcher collection asks the entity lookup
 * for its sites, builds one dispatcher for each site that is not excluded, and disposes them
 * together. Field and LinkScore override equality and hashing so that they compare by content and
 * can serve as dictionary or set keys.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using IxlaNo.Collections;
using IxlaNo.Data;

namespace Spicy.Primitives
{
  /// <summary>
  /// Owns one task dispatcher per site, keyed by site ID; disposing the collection disposes every
  /// dispatcher it holds.
  /// </summary>
  public class SiteBasedDispatcherCollection<TTask> : IDisposable where TTask : IxlaNo.Tasks.Task, new()
  {
    /// <summary>
    /// Creates a dispatcher for every site the lookup returns, excluding none.
    /// </summary>
    public SiteBasedDispatcherCollection(IxlaNo.Tasks.ITaskDispatcherFactory taskDispatcherFactory,
                                         IxlaNo.Tasks.ITaskProcessor<TTask> taskProcessor,
                                         IxlaNo.Tasks.ITaskTableProvider taskTableProvider,
                                         IEntityLookup entityLookup,
                                         bool instanceNameIsSiteID)
      : this(taskDispatcherFactory, taskProcessor, taskTableProvider, entityLookup, new Guid[] { }, instanceNameIsSiteID)
    {
    }

    /// <summary>
    /// Creates dispatchers for every site but localSiteID, so the local site gets no dispatcher.
    /// </summary>
    public SiteBasedDispatcherCollection(IxlaNo.Tasks.ITaskDispatcherFactory taskDispatcherFactory,
                                         IxlaNo.Tasks.ITaskProcessor<TTask> taskProcessor,
                                         IxlaNo.Tasks.ITaskTableProvider taskTableProvider,
                                         IEntityLookup entityLookup,
                                         Guid localSiteID,
                                         bool instanceNameIsSiteID)
      : this(taskDispatcherFactory, taskProcessor, taskTableProvider, entityLookup, new Guid[] { localSiteID }, instanceNameIsSiteID)
    {
    }

    /// <summary>
    /// Filled only by the constructor; Dictionary.Add throws if the lookup returns the same site ID
    /// twice.
    /// </summary>
    private Dictionary<Guid, IxlaNo.Tasks.ITaskDispatcher<TTask>> _dispatcherDictionary = new Dictionary<Guid, IxlaNo.Tasks.ITaskDispatcher<TTask>>();

    private SiteBasedDispatcherCollection(IxlaNo.Tasks.ITaskDispatcherFactory taskDispatcherFactory,
                                          IxlaNo.Tasks.ITaskProcessor<TTask> taskProcessor,
                                          IxlaNo.Tasks.ITaskTableProvider taskTableProvider,
                                          IEntityLookup entityLookup,
                                          Guid[] excludedSiteIDs,
                                          bool instanceNameIsSiteID)
    {
      // Put into a set so that each site can be checked against the exclusions in constant time.
      HashSet<Guid> localSiteIDSet = new HashSet<Guid>(excludedSiteIDs);

      var siteInfos = entityLookup.GetSiteLookupInfos();
      foreach (var siteInfo in siteInfos)
      {
        if (!localSiteIDSet.Contains(siteInfo.SiteID))
        {
          // The dispatcher instance is named by the site code unless instanceNameIsSiteID asks for
          // the Guid's text, which is its 36-character hyphenated form.
          string instanceName = siteInfo.Code;
          if (instanceNameIsSiteID)
            instanceName = siteInfo.SiteID.ToString();

          // All dispatchers share the one task table provider and task processor passed in.
          IxlaNo.Tasks.ITaskDispatcher<TTask> taskDispatcher = taskDispatcherFactory.Create<TTask>(instanceName,
            taskTableProvider, taskProcessor);

          _dispatcherDictionary.Add(siteInfo.SiteID, taskDispatcher);
        }
      }
    }

    public void Dispose()
    {
      foreach (var dispatcher in _dispatcherDictionary.Values)
      {
        dispatcher.Dispose();
      }
    }
  }

  /// <summary>
  /// Data contract for reaching a blinded record index service: its address, distinguished name and
  /// certificate bytes.
  /// </summary>
  [DataContract(Namespace = "http://recordindex.example")]
  public class BRILookupInfo
  {
    [DataMember]
    public string Uri { get; set; }

    [DataMember]
    public string DistinguishedName { get; set; }

    [DataMember]
    public byte[] Certificate { get; set; }
  }

  /// <summary>
  /// Same members as BRILookupInfo, used for a secure web service in general.
  /// </summary>
  [DataContract(Namespace = "http://recordindex.example")]
  public class SecureWebServiceLookupInfo
  {
    [DataMember]
    public string Uri { get; set; }

    [DataMember]
    public string DistinguishedName { get; set; }

    [DataMember]
    public byte[] Certificate { get; set; }
  }

  /// <summary>
  /// Describes one site as IEntityLookup.GetSiteLookupInfos returns it; the dispatcher collection
  /// above reads its SiteID and Code.
  /// </summary>
  [DataContract(Namespace = "http://recordindex.example")]
  public class SiteLookupInfo
  {
    [DataMember]
    public string Code { get; set; }

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public Guid SiteID { get; set; }

    [DataMember]
    public string ExternalIndexServiceUri { get; set; }

    [DataMember]
    public string IndexResponseServiceUri { get; set; }

    [DataMember]
    public string DistinguishedName { get; set; }

    [DataMember]
    public byte[] Certificate { get; set; }
  }

  /// <summary>
  /// Holds the caller's distinguished name for each thread: a value set on one thread is not seen
  /// on another, a new thread starts with null, and a reused thread keeps what was last set on it
  /// until it is overwritten.
  /// </summary>
  public static class ThreadLocalCallerContext
  {
    public static string CallerDistinguishedName
    {
      get { return _callerDistinguishedName; }
      set { _callerDistinguishedName = value; }
    }

    /// <summary>
    /// ThreadStatic gives each thread its own copy of this field.
    /// </summary>
    [ThreadStatic]
    private static string _callerDistinguishedName;
  }

  /// <summary>
  /// A named identifier value, e.g. "SSN" and "123456789". Fields are equal when name and value
  /// are; ToString gives the value's text.
  /// </summary>
  [DataContract(Namespace = "http://recordindex.example")]
  public class Field
  {
    public Field()
    {
    }

    public Field(string name, object value)
    {
      _name = name;
      _value = value;
    }

    [DataMember]
    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }
    private string _name;

    [DataMember]
    public object Value
    {
      get { return _value; }
      set { _value = value; }
    }
    private object _value;

    /// <summary>
    /// True for a missing field or one without a value.
    /// </summary>
    public static bool IsNullField(Field field)
    {
      return field == null || field.Value == null;
    }

    public override bool Equals(object obj)
    {
      Field other = obj as Field;
      if (other == null)
        return false;
      // Values are compared with object.Equals, so boxed values of the same type and content
      // match, but an int 5 and a long 5 do not.
      return _name == other._name && Equals(_value, other._value);
    }

    public override int GetHashCode()
    {
      // The name's hash times 397 XOR the value's hash, with null parts counting as 0, so equal
      // fields give equal hashes as Equals requires; unchecked lets the multiplication wrap.
      return unchecked(((_name == null ? 0 : _name.GetHashCode()) * 397) ^ (_value == null ? 0 : _value.GetHashCode()));
    }

    public override string ToString()
    {
      // Convert.ToString formats the value under the current culture, so a decimal or date may
      // read differently on machines with different settings.
      return Convert.ToString(_value);
    }
  }

  /// <summary>
  /// The score a linking strategy gave a record pair and the threshold it had to pass. Compared
  /// by value.
  /// </summary>
  [DataContract(Namespace = "http://recordindex.example")]
  public class LinkScore
  {
    public LinkScore()
    {
    }

    public LinkScore(decimal score, decimal threshold)
    {
      _score = score;
      _threshold = threshold;
    }

    [DataMember]
    public decimal Score
    {
      get { return _score; }
      set { _score = value; }
    }
    private decimal _score;

    [DataMember]
    public decimal Threshold
    {
      get { return _threshold; }
      set { _threshold = value; }
    }
    private decimal _threshold;

    /// <summary>
    /// The score must exceed the threshold, so the (0, 0) of a pair no rule matched is no match.
    /// </summary>
    public bool IsMatch
    {
      get { return _score > _threshold; }
    }

    public static bool operator ==(LinkScore one, LinkScore two)
    {
      // The reference check comes first, so two nulls are equal; after it, a single null is
      // unequal, and only then are fields read.
      if (ReferenceEquals(one, two))
        return true;
      if (ReferenceEquals(one, null) || ReferenceEquals(two, null))
        return false;
      // Decimal equality is numeric, so a score of 1.0 equals a score of 1.00.
      return one._score == two._score && one._threshold == two._threshold;
    }

    public static bool operator !=(LinkScore one, LinkScore two)
    {
      return !(one == two);
    }

    public override bool Equals(object obj)
    {
      // The as cast yields null for any object that is not a LinkScore, which the operator treats
      // as unequal to this instance.
      return this == obj as LinkScore;
    }

    public override int GetHashCode()
    {
      // Combines the two hashes the same way Field does, so scores equal under the operator hash
      // alike.
      return unchecked((_score.GetHashCode() * 397) ^ _threshold.GetHashCode());
    }
  }

  /// <summary>
  /// A record on the other end of a link, with the score and type of that link.
  /// </summary>
  [DataContract(Namespace = "http://recordindex.example")]
  public class LinkedRecord
  {
    [DataMember]
    public Guid LinkedRecordID { get; set; }

    [DataMember]
    public LinkScore LinkScore { get; set; }

    [DataMember]
    public LinkType LinkType { get; set; }
  }

  [DataContract(Namespace = "http://recordindex.example")]
  public class RecordGroupInfo
  {
    [DataMember]
    public Guid RecordGroupID { get; set; }

    [DataMember]
    public Field[] Fields { get; set; }

    [DataMember]
    public bool IsLocked { get; set; }
  }

  [DataContract(Namespace = "http://recordindex.example")]
  public class RecordInfo
  {
    [DataMember]
    public Guid RecordID { get; set; }

    [DataMember]
    public string DataSourceCode { get; set; }

    [DataMember]
    public Guid SiteID { get; set; }

    [DataMember]
    public Guid RecordGroupID { get; set; }

    [DataMember]
    public Field[] Fields { get; set; }

    [DataMember]
    public bool IsOptedOut { get; set; }
  }

  /// <summary>
  /// One page of record groups; TotalRows is carried separately from Items.
  /// </summary>
  [DataContract(Namespace = "http://recordindex.example")]
  public class RecordGroupInfosPage
  {
    [DataMember]
    public List<RecordGroupInfo> Items { get; set; }

    [DataMember]
    public int TotalRows { get; set; }
  }

  /// <summary>
  /// Unlike Field, the filter value is held as text.
  /// </summary>
  [DataContract(Namespace = "http://recordindex.example")]
  public class FieldFilter
  {
    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Value { get; set; }
  }
}
