/*
 * Defines the data shapes for record linking: plain-text identifier variants are hashed into
 * Permutation objects, which hang off BlindedIdentifier and BlindedRecord. Record groups and the
 * relations between them are scored by RecordGroupRelationScorer, which weights each relation
 * score by group member counts. A reviewer's merge, split or mark-different decision is a
 * ReviewAction that expands into one LinkingGuidance per affected record pair, and batches,
 * reviews and mutation sets carry these through DataContract serialization. Permutation keeps a
 * typed value and a string form in step, so either side can be set first and the other is derived
 * on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Globalization;

using IxlaNo.Encryption;

namespace Spicy.Primitives
{
	/// <summary>
	/// A hashed identifier variant with its similarity; only the string properties S and H are
	/// written as XML attributes, and the typed Hash and Similarity are rebuilt from them lazily
	/// after deserialization.
	/// </summary>
	public class Permutation
	{
		private decimal? _similarity;
		private byte[] _hash;
		private string _similarityString;
		private string _hashString;

		public Permutation() { }

		/// <summary>
		/// Sets through the properties so the string forms are filled at construction, not left for
		/// later.
		/// </summary>
		public Permutation(byte[] hash, decimal similarity)
		{
			Hash = hash;
			Similarity = similarity;
		}

		[XmlIgnore]
		public decimal Similarity
		{
			get
			{
				// A null cache means the value last came in through S, so it is parsed back with
				// the invariant culture to match how the setter formats it.
				if(!_similarity.HasValue)
				{
					_similarity = decimal.Parse(_similarityString, CultureInfo.InvariantCulture);
				}
				return _similarity.Value;
			}
			set
			{
				_similarity = value;
				var similarityString = _similarity.HasValue
					? _similarity.Value.ToString(CultureInfo.InvariantCulture)
					: string.Empty;
				// The string form keeps at most five characters, so only values that fit survive a
				// round trip through S: 0.875 becomes "0.875" unchanged, but 0.12345 becomes
				// "0.123" and reads back as 0.123, while the in-memory value set here stays
				// 0.12345 until S is assigned.
				_similarityString = similarityString.Substring(0, Math.Min(similarityString.Length, 5));
			}
		}

		[XmlIgnore]
		public byte[] Hash
		{
			get
			{
				// Both null and empty count as not yet decoded, so an empty array set through the
				// setter (stored as "") is decoded again from that string, giving another empty
				// array.
				if(Permutation.IsArrayNullOrEmpty(_hash))
				{
					_hash = Convert.FromBase64String(_hashString);
				}
				return _hash;
			}
			set
			{
				_hash = value;
				// Converting here keeps H current, so serialization never has to call back into
				// the typed property.
				_hashString = Convert.ToBase64String(_hash);
			}
		}

		private static bool IsArrayNullOrEmpty(byte[] bytes)
		{
			return bytes == null || bytes.Length == 0;
		}

		[XmlAttribute]
		public string S
		{
			get => _similarityString;
			set
			{
				_similarityString = value;
				// Clearing the cached value forces the next Similarity read to parse the new
				// string instead of returning a stale number.
				_similarity = null;
			}
		}

		[XmlAttribute]
		public string H
		{
			get => _hashString;
			set
			{
				_hashString = value;
				// Clearing the cached bytes forces the next Hash read to decode the new Base64
				// text.
				_hash = null;
			}
		}
	}

	/// <summary>
	/// Turns plain-text permutations into hashed ones through the injected IHash.
	/// </summary>
	public class PermutationBuilder
	{
		private IHash _hash;
		public PermutationBuilder(IHash hash)
		{
			_hash = hash;
		}
		
		public Permutation[] Build(PlainTextPermutation[] permutations, bool requiresEncryption)
		{
			var length = permutations.Length;
			var hashedPermutations = new Permutation[length];
			// Every iteration writes only its own slot, so the output array needs no lock and
			// keeps the input order; GetHash is, however, called from several threads at once on
			// the same IHash instance.
			System.Threading.Tasks.Parallel.For(0, length, delegate (int i) {
				hashedPermutations[i] = new Permutation(_hash.GetHash(permutations[i].Text, requiresEncryption), permutations[i].Similarity);
			});
			return hashedPermutations;
		}
	}

	public class PlainTextPermutation
	{
		public PlainTextPermutation(string text, decimal similarity)
		{
			Text = text;
			Similarity = similarity;
		}
		public string Text { get; set; }
		public decimal Similarity { get; set; }
	}

	/// <summary>
	/// One identifier of a record, its type string and hash, plus the hashed variants used for
	/// approximate matching.
	/// </summary>
	public class BlindedIdentifier
	{
		private List<Permutation> _permutations = new List<Permutation>();
		private string _type;
		private byte[] _hash;

		public string Type
		{
			get => _type;
			set => _type = value;
		}

		public byte[] Hash
		{
			get => _hash;
			set => _hash = value;
		}

		public List<Permutation> Permutations
		{
			get => _permutations;
			// A null assignment is replaced by an empty list, so callers can enumerate
			// Permutations without a null check.
			set => _permutations = value == null ? new List<Permutation>() : value;
		}

		public override string ToString()
		{
			return "Type: " + _type + " Base64: " + Convert.ToBase64String(_hash);
		}
	}

	public class BlindedRecord
	{
		private List<BlindedIdentifier> _identifiers = new List<BlindedIdentifier>();
		private Guid _recordID;

		public Guid RecordID
		{
			get => _recordID;
			set => _recordID = value;
		}

		public List<BlindedIdentifier> Identifiers
		{
			get => _identifiers;
			// As with Permutations, null becomes an empty list so GetIdentifierByType can always
			// iterate.
			set => _identifiers = value == null ? new List<BlindedIdentifier>() : value;
		}

		/// <summary>
		/// Returns the first identifier whose Type matches exactly with case-sensitive ordinal
		/// comparison, or null when none does; this differs from RequiresEncryption, which ignores
		/// case.
		/// </summary>
		public BlindedIdentifier GetIdentifierByType(string type)
		{
			foreach(BlindedIdentifier blindedIdentifier in this.Identifiers)
			{
				if(blindedIdentifier.Type == type)
				{
					return blindedIdentifier;
				}
			}
			return null;
		}
	}

	public static class KnownRecordLinkingIdentifierTypes
	{
		public const string SSN = "SSN";
		public const string LastFourSSN = "LastFourSSN";
		public const string MedicaidID = "MedicaidID";
		public const string MRN = "MRN";
		public const string DOB = "DOB";
		public const string FirstName = "FirstName";
		public const string LastName = "LastName";
		public const string MiddleName = "MiddleName";
		public const string FirstNameLastNameSwap = "FirstNameLastNameSwap";
		public const string FirstNameMiddleNameSwap = "FirstNameMiddleNameSwap";
		public const string Gender = "Gender";
		public const string Race = "Race";
		public const string PostalCode = "PostalCode";
		public const string ZipCode = "ZipCode";
		public const string ZipCodeExtension = "ZipCodeExtension";
		public const string Country = "Country";
		public const string PhoneNumber = "PhoneNumber";
		public const string Street = "Street";
		public const string StreetNumber = "StreetNumber";
		public const string StreetName = "StreetName";
		public const string StreetType = "StreetType";
		public const string POBoxNumber = "POBoxNumber";
		public const string Ordinal = "Ordinal";
		public const string UnitNumber = "UnitNumber";
		public const string City = "City";
		public const string State = "State";

		/// <summary>
		/// True only for the four ID-number types, compared ignoring case, so "ssn" and "SSN" both
		/// return true; every other type string, including null, returns false.
		/// </summary>
		public static bool RequiresEncryption(string identifierType)
		{
			return string.Equals(identifierType, LastFourSSN, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(identifierType, MedicaidID, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(identifierType, MRN, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(identifierType, SSN, StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// With EmitDefaultValue = false, members holding their default (Guid.Empty, 0, null,
	/// DateTime.MinValue) are left out of the serialized data entirely.
	/// </summary>
	[DataContract(Namespace = "http://healthdata.example")]
	[IxlaNo.Data.Table("lockedrecordgroups", "recordgroup_id")]
	public class RecordGroupLock
	{
		[IxlaNo.Data.Column("recordgroup_id")]
		[DataMember(EmitDefaultValue = false)]
		public Guid RecordGroupID { get; set; }

		[IxlaNo.Data.Column("brisynchronization_id")]
		[DataMember(EmitDefaultValue = false)]
		public Guid BriSynchronizationID { get; set; }

		[IxlaNo.Data.Column("insertedbyuser_id", "id")]
		[DataMember(EmitDefaultValue = false)]
		public Guid? InsertedByUserID { get; set; }

		[IxlaNo.Data.Column("insertedbyapplication_id", "id")]
		[DataMember(EmitDefaultValue = false)]
		public short InsertedByApplicationID { get; set; }

		[IxlaNo.Data.Column("inserteddate")]
		[DataMember(EmitDefaultValue = false)]
		public DateTime InsertedDate { get; set; }
	}

	/// <summary>
	/// One record group (the anchor) together with the relations around it.
	/// </summary>
	[DataContract]
	public class RecordGroupNeighborhood
	{
		private RecordGroup _anchor;
		private List<RecordGroupRelation> _relations = new List<RecordGroupRelation>();

		[DataMember]
		public RecordGroup Anchor
		{
			get => _anchor;
			set => _anchor = value;
		}

		[DataMember]
		public List<RecordGroupRelation> Relations
		{
			get => _relations;
			set => _relations = value;
		}

		/// <summary>
		/// Lazily filters to relations of type Similar, in list order; the filter runs again on
		/// every enumeration.
		/// </summary>
		public IEnumerable<RecordGroupRelation> GetSimilarRelations()
		{
			foreach (var relation in _relations)
			{
				if (relation.RelationType == RecordGroupRelationType.Similar)
				{
					yield return relation;
				}
			}
		}

		/// <summary>
		/// Returns the score of the first relation in list order that ContainsRecordGroup reports
		/// for the ID, or 0 when no relation matches, so a missing group and a genuine zero score
		/// look the same.
		/// </summary>
		public decimal GetScore(Guid recordGroupID)
		{
			foreach (var relation in _relations)
			{
				if (relation.ContainsRecordGroup(recordGroupID))
				{
					return relation.Score;
				}
			}
			return 0.0m;
		}
	}

	public class RecordGroupRelationScorer
	{
		public decimal AddLinkScoreToRelationScore(RecordGroupRelation relation, RecordGroup relatedGroupOne, RecordGroup relatedGroupTwo, decimal systemLinkScore)
		{
			if (relation == null)
			{
				throw new ArgumentNullException(nameof(relation));
			}

			if (relatedGroupOne == null)
			{
				throw new ArgumentNullException(nameof(relatedGroupOne));
			}

			if (relatedGroupTwo == null)
			{
				throw new ArgumentNullException(nameof(relatedGroupTwo));
			}

			// The link score is spread across every record pair between the two groups: score 0.5,
			// link 1.2, groups of 2 and 3 members give 0.5 + 1.2 / 6 = 0.7. If either group has no
			// members, the decimal division throws DivideByZeroException.
			return relation.Score + systemLinkScore / (relatedGroupOne.Members.Count * relatedGroupTwo.Members.Count);
		}

		//Gets a potential merge score, given a relation with the record group that is not being merged
		public decimal GetMergedRelationScore(RecordGroupRelation relation, RecordGroup groupToMergeOne, RecordGroup groupToMergeTwo)
		{
			if (relation == null)
			{
				throw new ArgumentNullException("relationOne");
			}

			if(groupToMergeOne == null)
			{
				throw new ArgumentNullException(nameof(groupToMergeOne));
			}

			if (groupToMergeTwo == null)
			{
				throw new ArgumentNullException(nameof(groupToMergeTwo));
			}

			// The relation must touch exactly one of the two groups; whichever it touches becomes
			// the first weight in the average, and both or neither being touched is rejected.
			RecordGroup groupToMergeRelationOne = null;
			RecordGroup groupToMergeRelationTwo;
			if (relation.ContainsRecordGroup(groupToMergeOne.ID.Value))
			{
				if (relation.ContainsRecordGroup(groupToMergeTwo.ID.Value))
				{
					throw new ArgumentException("Wrong RecordGroups provided");
				}
				groupToMergeRelationOne = groupToMergeOne;
				groupToMergeRelationTwo = groupToMergeTwo;
			}
			else
			{
				if (!relation.ContainsRecordGroup(groupToMergeTwo.ID.Value))
				{
					throw new ArgumentException("Wrong RecordGroups provided");
				}
				groupToMergeRelationOne = groupToMergeTwo;
				groupToMergeRelationTwo = groupToMergeOne;
			}

			// The untouched group contributes score 0, so the result is diluted by its size: score
			// 0.8 with the touched group at 3 members and the other at 1 gives (0.8*3 + 0*1) / 4 =
			// 0.6.
			return InternalGetMergedRelationScore(relation.Score, 0, groupToMergeRelationOne.Members.Count, groupToMergeRelationTwo.Members.Count);
		}

		//Gets a potential merge score, given a two relations that have one group in common
		public decimal GetMergedRelationScore(RecordGroupRelation relationOne, RecordGroupRelation relationTwo, RecordGroup groupToMergeOne, RecordGroup groupToMergeTwo)
		{
			if (relationOne == null)
			{
				throw new ArgumentNullException(nameof(relationOne));
			}

			if (relationTwo == null)
			{
				throw new ArgumentNullException(nameof(relationTwo));
			}

			if (groupToMergeOne == null)
			{
				throw new ArgumentNullException(nameof(groupToMergeOne));
			}

			if (groupToMergeTwo == null)
			{
				throw new ArgumentNullException(nameof(groupToMergeTwo));
			}            

			// Passes if either end of relationTwo appears in relationOne; the shared group is the
			// third party both merging groups relate to.
			if (!relationOne.ContainsRecordGroup(relationTwo.RecordGroupOneID))
			{
				if (!relationOne.ContainsRecordGroup(relationTwo.RecordGroupTwoID))
				{
					throw new ArgumentException("relationOne and relationTwo must have one RecordGroup in common to be  mergeable");
				}
			}

			RecordGroup groupToMergeRelationOne = null;
			RecordGroup groupToMergeRelationTwo = null;
			// Each merging group must sit in a different relation: groupToMergeOne in relationOne
			// with groupToMergeTwo in relationTwo only, or the mirror case, which swaps which
			// group weights which score.
			if (relationOne.ContainsRecordGroup(groupToMergeOne.ID.Value))
			{
				if (relationOne.ContainsRecordGroup(groupToMergeTwo.ID.Value) || !relationTwo.ContainsRecordGroup(groupToMergeTwo.ID.Value))
				{
					throw new ArgumentException("Wrong RecordGroups provided");
				}
				groupToMergeRelationOne = groupToMergeOne;
				groupToMergeRelationTwo = groupToMergeTwo;
			}
			else
			{
				if (!relationOne.ContainsRecordGroup(groupToMergeTwo.ID.Value) ||
					!relationTwo.ContainsRecordGroup(groupToMergeOne.ID.Value) ||
					relationTwo.ContainsRecordGroup(groupToMergeTwo.ID.Value))
				{
					throw new ArgumentException("Wrong RecordGroups provided");
				}
				groupToMergeRelationOne = groupToMergeTwo;
				groupToMergeRelationTwo = groupToMergeOne;
			}

			// Size-weighted average of the two scores: 0.9 with 2 members and 0.5 with 3 members
			// gives (1.8 + 1.5) / 5 = 0.66.
			return InternalGetMergedRelationScore(relationOne.Score, relationTwo.Score, groupToMergeRelationOne.Members.Count, groupToMergeRelationTwo.Members.Count);
		}

		private decimal InternalGetMergedRelationScore(decimal relationOneScore, decimal relationTwoScore, int relationOneGroupSize, int relationTwoGroupSize)
		{
			// Both sizes being zero makes the denominator zero and throws DivideByZeroException.
			return ((relationOneScore * relationOneGroupSize) + (relationTwoScore * relationTwoGroupSize)) / (relationOneGroupSize + relationTwoGroupSize);
		}
	}

	/// <summary>
	/// The XmlInclude attributes let XmlSerializer write and read the three concrete actions
	/// wherever a ReviewAction is declared, as in RecordGroupReview.ReviewActions.
	/// </summary>
	[DataContract]
	[XmlInclude(typeof(MergeReviewAction))]
	[XmlInclude(typeof(SplitReviewAction))]
	[XmlInclude(typeof(MarkDifferentReviewAction))]
	public abstract class ReviewAction
	{
		public abstract IEnumerable<Guid> GetAffectedRecordGroupIDs();
		public abstract IEnumerable<LinkingGuidance> GetLinkingGuidance(List<RecordGroup> affectedGroups);

	}

	[DataContract]
	public class MergeReviewAction : ReviewAction
	{
		/// <summary>
		/// Used by serializers; it skips the ID check, which is why GetLinkingGuidance repeats it.
		/// </summary>
		public MergeReviewAction()
		{
		}

		public MergeReviewAction(Guid recordGroupIDOne, Guid recordGroupIDTwo)
		{
			if (recordGroupIDOne == recordGroupIDTwo)
			{
				throw new InvalidOperationException("The two RecordGroupIDs provided cannot be the same");
			}

			RecordGroupIDOne = recordGroupIDOne;
			RecordGroupIDTwo = recordGroupIDTwo;
		}

		[DataMember]
		public Guid RecordGroupIDOne { get; set; }
		[DataMember]
		public Guid RecordGroupIDTwo { get; set; }

		public override IEnumerable<Guid> GetAffectedRecordGroupIDs()
		{
			yield return RecordGroupIDOne;
			yield return RecordGroupIDTwo;
		}

		/// <summary>
		/// Being an iterator, none of these checks run until enumeration starts, so exceptions
		/// surface at the caller's foreach rather than at this call.
		/// </summary>
		public override IEnumerable<LinkingGuidance> GetLinkingGuidance(List<RecordGroup> affectedGroups)
		{
			if (RecordGroupIDOne == RecordGroupIDTwo)
			{
				throw new InvalidOperationException("The two RecordGroupIDs provided cannot be the same");
			}

			// SingleOrDefault throws if the list holds two groups with the same ID, and returns
			// null for a missing one, which the next check turns into an exception.
			var affectedGroupOne = affectedGroups.SingleOrDefault(g => g.ID == RecordGroupIDOne);
			var affectedGroupTwo = affectedGroups.SingleOrDefault(g => g.ID == RecordGroupIDTwo);

			if (affectedGroupOne == null || affectedGroupTwo == null)
			{
				throw new InvalidOperationException(string.Format("Could not find one of the recordgroups '{0}' and '{1}' in the provided list of groups", RecordGroupIDOne, RecordGroupIDTwo));
			}

			// Yields one strong Definite link per cross pair, so groups of m and n members produce
			// m*n items.
			foreach (var recordOne in affectedGroupOne.Members)
			{
				foreach (var recordTwo in affectedGroupTwo.Members)
				{
					yield return new LinkingGuidance() { RecordIDOne = recordOne.ID.Value, RecordIDTwo = recordTwo.ID.Value, Strength = LinkingGuidanceStrength.Strong, Type = LinkType.Definite };
				}
			}
		}
	}

	[DataContract]
	public class MarkDifferentReviewAction : ReviewAction
	{
		public MarkDifferentReviewAction()
		{
		}

		/// <summary>
		/// Same rule as MergeReviewAction: both IDs must differ.
		/// </summary>
		public MarkDifferentReviewAction(Guid recordGroupIDOne, Guid recordGroupIDTwo)
		{
			if (recordGroupIDOne == recordGroupIDTwo)
			{
				throw new InvalidOperationException("The two RecordGroupIDs provided cannot be the same");
			}

			RecordGroupIDOne = recordGroupIDOne;
			RecordGroupIDTwo = recordGroupIDTwo;
		}

		[DataMember]
		public Guid RecordGroupIDOne { get; set; }
		[DataMember]
		public Guid RecordGroupIDTwo { get; set; }

		public override IEnumerable<Guid> GetAffectedRecordGroupIDs()
		{
			yield return RecordGroupIDOne;
			yield return RecordGroupIDTwo;
		}

		/// <summary>
		/// Mirrors MergeReviewAction's checks and pairing, and differs only in the strength and
		/// type of guidance it yields.
		/// </summary>
		public override IEnumerable<LinkingGuidance> GetLinkingGuidance(List<RecordGroup> affectedGroups)
		{
			if(RecordGroupIDOne == RecordGroupIDTwo)
			{
				throw new InvalidOperationException("The two RecordGroupIDs provided cannot be the same");
			}

			var affectedGroupOne = affectedGroups.SingleOrDefault(g => g.ID == RecordGroupIDOne);
			var affectedGroupTwo = affectedGroups.SingleOrDefault(g => g.ID == RecordGroupIDTwo);

			if(affectedGroupOne == null || affectedGroupTwo == null)
			{
				throw new InvalidOperationException(string.Format("Could not find one of the recordgroups '{0}' and '{1}' in the provided list of groups", RecordGroupIDOne, RecordGroupIDTwo));
			}

			foreach(var recordOne in affectedGroupOne.Members)
			{
				foreach(var recordTwo in affectedGroupTwo.Members)
				{
					//For the guidance provided by a MarkDifferentReviewAction, we want to use a weak NoMatch
					//Meaning, that we want to weight the Relationship between these records with only a little bit of NoMatch
					yield return new LinkingGuidance() { RecordIDOne = recordOne.ID.Value, RecordIDTwo = recordTwo.ID.Value, Strength = LinkingGuidanceStrength.Weak, Type = LinkType.NoMatch };
				}
			}
		}
	}

	[DataContract]
	public class SplitReviewAction : ReviewAction
	{
		/// <summary>
		/// Starting with an empty list means an instance read back without IDs yields no guidance
		/// instead of failing at the HashSet construction below.
		/// </summary>
		public SplitReviewAction()
		{
			SplitRecordIDs = new List<Guid>();
		}

		/// <summary>
		/// Copies the IDs into a new list, so later changes to the caller's sequence do not affect
		/// this action.
		/// </summary>
		public SplitReviewAction(Guid affectedRecordGroupID, IEnumerable<Guid> splitRecordIDs)
		{
			AffectedRecordGroupID = affectedRecordGroupID;
			SplitRecordIDs = new List<Guid>(splitRecordIDs);
		}

		[DataMember]
		public Guid AffectedRecordGroupID { get; set; }

		/// <summary>
		/// Public, since XmlSerializer (see the XmlInclude on ReviewAction) skips private members
		/// and a split read back without it gives no guidance.
		/// </summary>
		[DataMember]
		public List<Guid> SplitRecordIDs { get; set; }

		public override IEnumerable<Guid> GetAffectedRecordGroupIDs()
		{
			yield return AffectedRecordGroupID;
		}

		public override IEnumerable<LinkingGuidance> GetLinkingGuidance(List<RecordGroup> affectedGroups)
		{
			var affectedGroup = affectedGroups.SingleOrDefault(g => g.ID == AffectedRecordGroupID);
			if(affectedGroup == null)
			{
				throw new InvalidOperationException(string.Format("Could not find the recordgroup '{0}' in the provided list of groups", AffectedRecordGroupID));
			}

			var splitIDsLookup = new HashSet<Guid>(SplitRecordIDs);//Record IDs are Unique, so this is safe
			// An empty split set is a subset of any group, so it passes here and then yields
			// nothing.
			if(!splitIDsLookup.IsSubsetOf(affectedGroup.Members.Select(m => m.ID.Value)))
			{
				throw new InvalidOperationException(string.Format("The provided SplitRecordIDs are not all contained in the AffectedRecordGroup '{0}'", AffectedRecordGroupID));
			}

			// Each remaining member is separated from each split member: members A, B, C with
			// split {C} yield (A,C) and (B,C), all strong NoMatch; pairs inside the split set or
			// inside the remainder get no guidance.
			foreach(var record in affectedGroup.Members)
			{
				if (!splitIDsLookup.Contains(record.ID.Value))
				{
					foreach(var recordToSplitFrom in splitIDsLookup)
					{
						yield return new LinkingGuidance() { RecordIDOne = record.ID.Value, RecordIDTwo = recordToSplitFrom, Strength = LinkingGuidanceStrength.Strong, Type = LinkType.NoMatch };
					}
				}
			}
		}
	}
    
	/// <summary>
	/// One pairwise instruction between two records: the link type to apply and how strongly.
	/// </summary>
	[DataContract]
	public class LinkingGuidance
	{
		[DataMember]
		public Guid RecordIDOne { get; set; }
		[DataMember]
		public Guid RecordIDTwo { get; set; }
		[DataMember]
		public LinkType Type { get; set; }
		[DataMember]
		public LinkingGuidanceStrength Strength { get; set; }
	}

	/// <summary>
	/// Guidance from one synchronization, with who gave it and when; BRISyncronizedRecordIDs starts
	/// as null, unlike LinkGuidance, which starts empty.
	/// </summary>
	[DataContract]
	public class LinkingGuidanceBatch
	{
		private List<LinkingGuidance> _linkGuidance = new List<LinkingGuidance>();

		[DataMember]
		public Guid BRISyncronizationID { get; set; }

		[DataMember]
		public List<Guid> BRISyncronizedRecordIDs { get; set; }

		[DataMember]
		public string Message { get; set; }
		
		[DataMember]
		public Guid GuidingUserID { get; set; }

		[DataMember]
		public DateTime GuidanceDate { get; set; }

		[DataMember]
		public List<LinkingGuidance> LinkGuidance
		{
			get => _linkGuidance;
			set => _linkGuidance = value;
		}
	}

	/// <summary>
	/// A reviewer's message, time and user, plus the actions taken; its list holds the abstract
	/// ReviewAction type, relying on the XmlInclude attributes there.
	/// </summary>
	[DataContract]
	public class RecordGroupReview
	{
		private List<ReviewAction> _reviewActions = new List<ReviewAction>();

		[DataMember]
		public string Message { get; set; }

		[DataMember]
		public DateTime DateTime { get; set; }

		[DataMember]
		public Guid AnnotatorUserID { get; set; }

		[DataMember]
		public List<ReviewAction> ReviewActions
		{
			get => _reviewActions;
			set => _reviewActions = value;
		}


	}

	/// <summary>
	/// Several person IDs folded into ResultingPersonID.
	/// </summary>
	[DataContract]
	public class MpiMerge
	{
		private List<Guid> _mergedPersonIDs = new List<Guid>();

		[DataMember]
		public Guid ResultingPersonID { get; set; }

		[DataMember]
		public List<Guid> MergedPersonIDs
		{
			get => _mergedPersonIDs;
			set => _mergedPersonIDs = value;
		}
	}

	/// <summary>
	/// One person ID retired (ExpiredPeronID) and replaced by NewPersonIDs.
	/// </summary>
	[DataContract]
	public class MpiSplit
	{
		private List<Guid> _newPersonIDs = new List<Guid>();

		[DataMember]
		public Guid ExpiredPeronID { get; set; }

		[DataMember]
		public List<Guid> NewPersonIDs
		{
			get => _newPersonIDs;
			set => _newPersonIDs = value;
		}
	}

	/// <summary>
	/// A set of changes to record groups, relations, deleted records and person merges or splits,
	/// carried together.
	/// </summary>
	[DataContract]
	public class RecordGroupMutations
	{
		private List<RecordGroup> _recordGroups = new List<RecordGroup>();
		private List<RecordGroupRelation> _recordGroupRelations = new List<RecordGroupRelation>();
		private List<Record> _deletedRecords = new List<Record>();
		private List<Guid> _newPersonIDs = new List<Guid>();
		private List<MpiMerge> _mpiMerges = new List<MpiMerge>();
		private List<MpiSplit> _mpiSplits = new List<MpiSplit>();
		private List<Guid> _briSynchronizationIDs = new List<Guid>();

		[DataMember]
		public List<RecordGroup> RecordGroups
		{
			get => _recordGroups;
			set => _recordGroups = value;
		}

		[DataMember]
		public List<RecordGroupRelation> RecordGroupRelations
		{
			get => _recordGroupRelations;
			set => _recordGroupRelations = value;
		}

		[DataMember]
		public List<Record> DeletedRecords
		{
			get => _deletedRecords;
			set => _deletedRecords = value;
		}

		[DataMember]
		public List<MpiMerge> MpiMerges
		{
			get => _mpiMerges;
			set => _mpiMerges = value;
		}

		[DataMember]
		public List<MpiSplit> MpiSplits
		{
			get => _mpiSplits;
			set => _mpiSplits = value;
		}

		[DataMember]
		public List<Guid> BriSynchronizationIDs
		{
			get => _briSynchronizationIDs;
			set => _briSynchronizationIDs = value;
		}

		/// <summary>
		/// Only groups, relations and deleted records are checked, so a set with just MPI merges,
		/// splits or synchronization IDs still counts as empty.
		/// </summary>
		public bool IsEmpty()
		{
			return _recordGroups.Count == 0 && _recordGroupRelations.Count == 0 && _deletedRecords.Count == 0;
		}

		/// <summary>
		/// Group IDs first, then both ends of every relation, with duplicates dropped: a group with
		/// ID X and a relation X–Y yield X, Y.
		/// </summary>
		public IEnumerable<Guid> EnumerateDistinctRecordGroupIDs()
		{
			return this.EnumerateRecordGroupIDs().Distinct();
		}

		private IEnumerable<Guid> EnumerateRecordGroupIDs()
		{
			foreach (var recordGroup in _recordGroups)
			{
				// ID is nullable here, and a group without an ID makes .Value throw
				// InvalidOperationException during enumeration.
				yield return recordGroup.ID.Value;
			}
			foreach (var relation in _recordGroupRelations)
			{
				yield return relation.RecordGroupOneID;
				yield return relation.RecordGroupTwoID;
			}
		}
	}
}
