/*
 * A link between two records that carries a score, a type, an optional ID, a review and a comment.
 * Its strength is always Weak, and it can test whether another system link joins the same pair in
 * the same way and give the record on the other end.
 */
using System;

namespace Spicy.Primitives
{
  public class SystemLink : IPairwiseLink
  {
    #region Properties

    private Guid _recordIDOne;
    public Guid RecordIDOne
    {
      get { return _recordIDOne; }
      set { _recordIDOne = value; }
    }

    private Guid _recordIDTwo;
    public Guid RecordIDTwo
    {
      get { return _recordIDTwo; }
      set { _recordIDTwo = value; }
    }

    /// <summary>
    /// Defaults to a score of 0 against a threshold of 0, which is not a match, until a score is
    /// assigned.
    /// </summary>
    private LinkScore _linkScore = new LinkScore();
    public LinkScore LinkScore
    {
      get { return _linkScore; }
      set { _linkScore = value; }
    }

    private LinkType _linkType;
    public LinkType LinkType
    {
      get { return _linkType; }
      set { _linkType = value; }
    }

    private Guid? _ID;
    public Guid? ID
    {
      get { return _ID; }
      set { _ID = value; }
    }

    private LinkReview _review;
    public LinkReview Review
    {
      get { return _review; }
      set { _review = value; }
    }

    private string _comment;
    public string Comment
    {
      get { return _comment; }
      set { _comment = value; }
    }

    public LinkingGuidanceStrength Strength
    {
      get { return LinkingGuidanceStrength.Weak; }
    }

    #endregion // Properties

    public SystemLink()
    {
    }

    public SystemLink(Guid? ID, Guid recordIDOne, Guid recordIDTwo, LinkScore linkScore, LinkType linkType)
    {
      _ID = ID;
      _recordIDOne = recordIDOne;
      _recordIDTwo = recordIDTwo;
      _linkScore = linkScore;
      _linkType = linkType;
    }

    /// <summary>
    /// The record IDs may match in either order; the score is compared by value through LinkScore's
    /// operator, and ID, review and comment are ignored.
    /// </summary>
    public bool IsSameLink(SystemLink compareLink)
    {
      return _linkScore == compareLink.LinkScore &&
             _linkType == compareLink.LinkType &&
            ((_recordIDOne == compareLink.RecordIDOne && _recordIDTwo == compareLink.RecordIDTwo) || 
             (_recordIDOne == compareLink.RecordIDTwo && _recordIDTwo == compareLink.RecordIDOne));
    }

    /// <summary>
    /// Throws a plain Exception when recordID is neither end; otherwise returns the other end, so
    /// passing RecordIDTwo gives RecordIDOne.
    /// </summary>
    public Guid GetOtherRecordID(Guid recordID)
    {
      if (recordID != RecordIDOne && recordID != RecordIDTwo)
        throw new Exception();
      return recordID == RecordIDOne ? RecordIDTwo : RecordIDOne;
    }
  }
}
