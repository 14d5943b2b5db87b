/*
 * Gives pairwise links a record ID pair that does not depend on order, and defines the manual
 * review link, whose score is fixed at one against a threshold of one and whose link date is its
 * review date.
 */
using System;

namespace Spicy.Primitives
{
  public static class PairwiseLinkExtensions
  {
    public static Tuple<Guid, Guid> GetOrderedRecordIDs(this IPairwiseLink link)
    {
      // Equal IDs keep the given order; otherwise the smaller Guid by Guid.CompareTo comes first,
      // so a link A-B and a link B-A give the same tuple.
      if (link.RecordIDOne.CompareTo(link.RecordIDTwo) <= 0)
        return new Tuple<Guid, Guid>(link.RecordIDOne, link.RecordIDTwo);

      return new Tuple<Guid, Guid>(link.RecordIDTwo, link.RecordIDOne);
    }
  }

  public class ManualReviewLink : IPairwiseLink
  {
    public ManualReviewLink()
    {
    }

    public ManualReviewLink(Guid recordIDOne, Guid recordIDTwo, LinkType type, LinkingGuidanceStrength strength, DateTime reviewDate, Guid reviewUserID, string comment)
    {
      RecordIDOne = recordIDOne;
      RecordIDTwo = recordIDTwo;
      LinkType = type;
      ReviewDate = reviewDate;
      ReviewUserID = reviewUserID;
      Comments = comment;
      Strength = strength;
    }

    public Guid? ID { get; set; }

    public Guid RecordIDOne { get; set; }
    public Guid RecordIDTwo { get; set; }
    public LinkType LinkType { get; set; }
    public DateTime ReviewDate { get; set; }
    public Guid ReviewUserID { get; set; }
    public String Comments { get; set; }
    public LinkingGuidanceStrength Strength { get; set; }

    public LinkScore LinkScore
    {
      get
      {
        // A new instance is built on each read, so changes to the returned object are not kept.
        return new LinkScore(decimal.One, decimal.One);
      }
    }

    public DateTime LinkDate
    {
      get { return ReviewDate; }
    }

    /// <summary>
    /// The record pair may match in either order, and strength, comments and link type must also be
    /// equal; ID, review date and reviewer are not compared.
    /// </summary>
    public bool IsSameLink(ManualReviewLink compareLink)
    {
      if ((RecordIDOne == compareLink.RecordIDOne && RecordIDTwo == compareLink.RecordIDTwo) ||
          (RecordIDOne == compareLink.RecordIDTwo && RecordIDTwo == compareLink.RecordIDOne))
      {
        if (Strength == compareLink.Strength &&
            Comments == compareLink.Comments &&
            LinkType == compareLink.LinkType)
        {
          return true;
        }
      }

      return false;
    }
  }
}
