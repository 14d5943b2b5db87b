/*
 * Data-contract result of a single store mutation, recording the affected key, the action taken
 * and when it happened.
 */
using System;
using System.Runtime.Serialization;

namespace IxlaNo.Data
{
  [DataContract]
  public class MutationResult<TKey>
  {
    TKey _id;
    ActionTaken _actionTaken;
    DateTime _mutationDate;

    /// <summary>
    /// The parameterless constructor lets serializers create an empty instance before filling the
    /// data members.
    /// </summary>
    public MutationResult()
    {
    }

    public MutationResult(TKey id, ActionTaken actionTaken, DateTime mutationDate)
    {
      _id = id;
      _actionTaken = actionTaken;
      _mutationDate = mutationDate;
    }

    [DataMember]
    public TKey ID
    {
      get { return _id; }
      set { _id = value; }
    }

    [DataMember]
    public ActionTaken ActionTaken
    {
      get { return _actionTaken; }
      set { _actionTaken = value; }
    }

    [DataMember]
    public DateTime MutationDate
    {
      get { return _mutationDate; }
      set { _mutationDate = value; }
    }
  }
}
