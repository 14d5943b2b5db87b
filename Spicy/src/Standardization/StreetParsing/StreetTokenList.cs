/*
 * Holds one tokenization of a street line as a list of StreetToken objects, plus the bookkeeping a
 * matcher needs: how many tokens have a type and how many characters belong to tokens with a
 * probable type. It also builds alternative tokenizations by splitting a token into a pair or
 * joining neighbours. Alternatives are built on first read of Splits, Joins, GoodSplits,
 * GoodJoins, AllPossible or AllGoodPossible and cached in their fields, and each records its
 * SplitJoinDist as its source's distance plus one. AllPossible and AllGoodPossible merge the split
 * and join sets and order them with the nested comparer so the most plausible tokenization comes
 * first. Token types are written per token, and TokensMatched is kept in step by ClearTokenTypes,
 * SetTokenTypes and callers that increment it.
 */
using System;
using System.Collections.Generic;
using IxlaNo.Collections;

namespace Spicy.Standardization.StreetParsing
{
    public class StreetTokenList : List<StreetToken>
    {        
        /// <summary>
        /// Largest NumAtoms a joined token may have. A join beyond it is discarded and not recursed
        /// into, which bounds how many neighbours can be glued into one token.
        /// </summary>
        private const int GlobLength = 3;

        /// <summary>
        /// Caches filled on first read, with null meaning not yet generated. Nothing here resets
        /// them, so they describe the list as it was when first read.
        /// </summary>
        private List<StreetTokenList> _splits;
        private List<StreetTokenList> _joins;

        private List<StreetTokenList> _goodSplits;
        private List<StreetTokenList> _goodJoins;

        private List<StreetTokenList> _allPossible;
        private List<StreetTokenList> _allGoodPossible;

        /// <summary>
        /// Nullable so that zero can be a cached result. Both counts are computed once and no
        /// method here clears them.
        /// </summary>
        private int?                _numGoodChars;
        private int?                _numChars;
        private int                 _tokensMatched;
        private int                 _splitJoinDist;

        public StreetTokenList() : base() {}

        public StreetTokenList(List<StreetToken> tokenList) : base(tokenList) {}

        /// <summary>
        /// Used for generated alternatives, where splitJoinDist counts the split and join steps
        /// separating this list from the list generation started from.
        /// </summary>
        public StreetTokenList(List<StreetToken> tokenList, int splitJoinDist) : base(tokenList)
        {
            _splitJoinDist = splitJoinDist;
        }		

        /// <summary>
        /// This is not derived from the tokens. SetTokenTypes recounts it, ClearTokenTypes zeroes
        /// it and the matcher increments it per typed token, so AllMatched is only right while
        /// those stay in step.
        /// </summary>
        public int TokensMatched
        {
            get { return _tokensMatched; }
            set { _tokensMatched = value; }
        }

        public bool AllMatched
        {
            get { return Count == TokensMatched; }
        }

        public List<StreetTokenList> AllPossible
        {
            get 
			{ 
				InitAllPossible(); 
				return _allPossible;
			}
        }

        public List<StreetTokenList> AllGoodPossible
        {
            get
            {
                InitAllGoodPossible();
                return _allGoodPossible;
            }
        }

        public List<StreetTokenList> GoodSplits
        {
            get
            {
                InitGoodSplits();
                return _goodSplits;
            }
        }

        public List<StreetTokenList> Splits
        {
            get
            {
                InitSplits();
                return _splits;
            }
        }

        public List<StreetTokenList> GoodJoins
        {
            get
            {
                InitGoodJoins();
                return _goodJoins;
            }
        }

        public List<StreetTokenList> Joins
        {
            get
            {
                InitJoins();
                return _joins;
            }
        }

        /// <summary>
        /// Sums the TokenString lengths of tokens whose GetProbableTokenFlag is not None. Example:
        /// tokens of lengths 3, 4 and 2 where only the middle one has a probable flag give 4.
        /// </summary>
        public int NumGoodChars
        {
            get
            {
                if (!_numGoodChars.HasValue)
                {
                    int goodChars = 0;

                    for (int i = 0; i < Count; i++)
                    {
                        if (this[i].GetProbableTokenFlag() != StreetTokenType.None)
                        {
                            goodChars += this[i].TokenString.Length;
                        }
                    }

                    _numGoodChars = goodChars;
                }

                return _numGoodChars.Value;
            }
        }

        public int NumChars
        {
            get
            {
                if (!_numChars.HasValue)
                {
                    int chars = 0;

                    for (int i = 0; i < Count; i++)
                    {
                        chars += this[i].TokenString.Length;
                    }

                    _numChars = chars;
                }

                return _numChars.Value;
            }
        }

        /// <summary>
        /// True when every character lies in a token with a probable flag. An empty list gives 0 ==
        /// 0, so it counts as all good.
        /// </summary>
        public bool AllGoodChars
        {
            get { return NumGoodChars == NumChars; }
        }

        public void ClearTokenTypes()
        {
            for (int i = 0; i < Count; i++)
            {
                this[i].TokenType = StreetTokenType.None;
            }

            _tokensMatched = 0;
        }

        /// <summary>
        /// Snapshot of the per-token types, which SetTokenTypes can later put back.
        /// </summary>
        public StreetTokenType[] GetTokenTypes()
        {
            StreetTokenType[] tokenTypes = new StreetTokenType[Count];

            for (int i = 0; i < Count; i++)
            {
                tokenTypes[i] = this[i].TokenType;
            }

            return tokenTypes;
        }

        /// <summary>
        /// types must have at least Count entries or the indexing throws. TokensMatched is
        /// recounted from the non-None entries, so three entries with one non-None give 1.
        /// </summary>
        public void SetTokenTypes(StreetTokenType[] types)
        {
            _tokensMatched = 0;

            for (int i = 0; i < Count; i++)
            {
                this[i].TokenType = types[i];

                if (types[i] != StreetTokenType.None)
                    _tokensMatched += 1;
            }
        }

        /// <summary>
        /// Turns each token's probable flag into a constraint tagged with JustForGoodChar. Tokens
        /// that already carry a constraint are skipped, so an existing one is never overwritten.
        /// </summary>
        public void SetGoodCharFlags()
        {
            for (int i = 0; i < Count; i++)
            {
                StreetTokenType goodCharFlag = this[i].GetProbableTokenFlag();

                if (goodCharFlag != StreetTokenType.None &&
                    this[i].TokenTypeConstraint == StreetTokenType.None)
                {
                    this[i].TokenTypeConstraint = goodCharFlag | StreetTokenType.JustForGoodChar;
                }
            }
        }

        /// <summary>
        /// Clears only constraints carrying the JustForGoodChar tag, which undoes SetGoodCharFlags
        /// while leaving constraints set by other code in place.
        /// </summary>
        public void ClearGoodCharFlags()
        {
            for (int i = 0; i < Count; i++)
            {
                if ((this[i].TokenTypeConstraint & StreetTokenType.JustForGoodChar) == StreetTokenType.JustForGoodChar)
                {
                    this[i].TokenTypeConstraint = StreetTokenType.None;
                }
            }
        }
            
		/// <summary>
		/// Orders best first. A list with all good characters comes before one without, then more
		/// good characters wins, then smaller SplitJoinDist, then fewer tokens. Example: x all good
		/// with 5 good chars against y not all good with 8 gives -1, so x sorts ahead despite fewer
		/// good chars.
		/// </summary>
		private class ListOfStreetNumGoodCharsComparer : Comparer<StreetTokenList>
		{
			public override int Compare(StreetTokenList x, StreetTokenList y)
			{
				// if one is all good chars and the other isn't
                if (x.AllGoodChars ^ y.AllGoodChars)
                {
                    // select the one that is all good
                    if (x.AllGoodChars)
                    {
                        return -1;
                    }
                    
                    return 1;

                }

                // then select the one with the most good chars
				int diff = y.NumGoodChars - x.NumGoodChars;

				// then select the one with the smallest split/join distance
				if (diff == 0)
				{
				    // Reached only when the good-character counts are equal. The subtraction order
				    // x minus y puts the smaller distance first, the reverse of the good-character
				    // step.
				    diff = x.SplitJoinDist - y.SplitJoinDist;

					if (diff == 0)
					{
						return x.Count - y.Count;
					}
				}

				return diff;
			}
		}

        public int SplitJoinDist
        {
            get { return _splitJoinDist; }
        }

        private void InitAllGoodPossible()
        {
            if (_allGoodPossible == null)
            {
                _allGoodPossible = InitPoss(true);
            }
        }

        private void InitAllPossible()
        {
            if (_allPossible == null)
            {
                _allPossible = InitPoss(false);
            }
        }

        /// <summary>
        /// Collects the splits, then each join followed by that join's own splits, then the join
        /// set through the AddRange, and sorts the result; the list itself is not among the
        /// results. Reading curSTL.Splits or GoodSplits triggers generation on each join in turn.
        /// List.Sort is not stable, so lists equal on all four comparer keys may come in any order.
        /// </summary>
        private List<StreetTokenList> InitPoss(bool onlyGood)
        {
            List<StreetTokenList> retList = new List<StreetTokenList>();

            retList.AddRange(onlyGood ? GoodSplits : Splits);

            foreach (StreetTokenList curSTL in onlyGood ? GoodJoins : Joins)
            {
                retList.Add(curSTL);
                retList.AddRange(onlyGood ? curSTL.GoodSplits : curSTL.Splits);
            }

            retList.AddRange(onlyGood ? GoodJoins : Joins);

            retList.Sort(new ListOfStreetNumGoodCharsComparer());

            return retList;
        }

        private void InitSplits()
        {
            if (_splits == null)
            {
                _splits = new List<StreetTokenList>();

                GenerateSplitsRecursive(this, 0, false, _splits);                
            }
        }

        private void InitJoins()
        {
            if (_joins == null)
            {
                _joins = new List<StreetTokenList>();

                GenerateJoinsRecursive(this, 0, false, _joins);                
            }
        }

        private void InitGoodSplits()
        {
            if (_goodSplits == null)
            {
                _goodSplits = new List<StreetTokenList>();

                GenerateSplitsRecursive(this, 0, true, _goodSplits);                
            }
        }

        private void InitGoodJoins()
        {
            if (_goodJoins == null)
            {
                _goodJoins = new List<StreetTokenList>();

                GenerateJoinsRecursive(this, 0, true, _goodJoins);                
            }
        }

        /// <summary>
        /// Joins each neighbouring pair from startIndex on into one token, replacing the pair in a
        /// copy of the list, and recurses on that copy from the same index. The new token can then
        /// be joined with its right neighbour, or later pairs joined too, while join points left of
        /// i are not revisited in that branch. Example: [A B C] joined at 0 gives [AB C] at
        /// distance 1, and its recursion gives [ABC] at distance 2 if ABC has at most GlobLength
        /// atoms.
        /// </summary>
        private void GenerateJoinsRecursive(StreetTokenList tokens, int startIndex, bool onlyGood, List<StreetTokenList> joins)
        {
            for (int i = startIndex; i < tokens.Count - 1; i++)
            {
                StreetToken tok = tokens[i].Join(tokens[i + 1]);

                bool joinHasGoodChars = tok.HasProbableToken;

                // if we're only looking for good joins 
                // and the join has no good chars
                // then don't bother looking at the rest of the permutation,
                // just go ahead and pick another join point.
                if (!(onlyGood && !joinHasGoodChars))
                {
                
                    // copy the first token list and replace with the new join
                    List<StreetToken> combined = new StreetTokenList();

                    // j++ skips tokens[i + 1], because the joined token stands in for both.
                    for (int j = 0; j < tokens.Count; j++)
                    {
                        if (j == i)
                        {
                            combined.Add(tok);
                            j++;
                        }
                        else
                        {
                            combined.Add(tokens[j]);
                        }
                    }

                    // only create joins of GlobLength atoms or less
                    if (tok.NumAtoms <= GlobLength)
                    {
                        // The list constructor copies references, so untouched StreetToken objects
                        // are shared between this list and every alternative made from it. Setting
                        // TokenType on one of them changes it in all of them.
                        StreetTokenList newTokenList = new StreetTokenList(combined, tokens.SplitJoinDist + 1);
                        joins.Add(newTokenList);
                        GenerateJoinsRecursive(newTokenList, i, onlyGood, joins);
                    }
                }
            }
        }

        /// <summary>
        /// For each splittable token from startIndex on, and each of its split pairs, makes a copy
        /// with the token replaced by the pair's two tokens and recurses from the same index, so
        /// either half or any later token can be split again. Example: [A B C] with B split into
        /// (B1, B2) gives [A B1 B2 C] at distance 1, and the recursion from index 1 explores
        /// further splits of B1, B2 and C.
        /// </summary>
        private void GenerateSplitsRecursive(StreetTokenList tokens, int startIndex, bool onlyGood, List<StreetTokenList> splits)
        {
            for (int i = startIndex; i < tokens.Count; i++)
            {  
                if (onlyGood ? tokens[i].IsGoodSplittable : tokens[i].IsSplittable)
                {
                    var pairs = onlyGood ? tokens[i].GoodSplitPairs : tokens[i].SplitPairs;

                    foreach (var pair in pairs)
                    {
                        // copy the first token list and replace with the new split
                        List<StreetToken> combined = new List<StreetToken>();

                        // copy tokens up to the split
                        combined.AddRange(tokens.GetRange(0, i));

                        // build up new split
                        combined.Add(pair.Item1);
                        combined.Add(pair.Item2);

                        // copy rest of original
                        combined.AddRange(tokens.GetRange(i + 1, tokens.Count - i - 1));

                        var newTokenList = new StreetTokenList(combined, tokens.SplitJoinDist + 1);                        
                        splits.Add(newTokenList);
                        GenerateSplitsRecursive(newTokenList, i, onlyGood, splits);

                    }
                }
            }
        }
    }
}
