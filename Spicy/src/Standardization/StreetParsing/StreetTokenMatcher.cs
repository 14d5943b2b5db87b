/*
 * Compiles one grammar rule into a nondeterministic automaton and uses it to tag a StreetTokenList
 * with types. The rule is a space-separated pattern of token tests with optional ?, * or +
 * suffixes, paired with a list of token types. BuildNFA turns each pattern element into one or
 * more NFAState entries in an array indexed by state number, with fail at 0, accept at 1 and the
 * first element's node at 2. MatchTokens runs CurrentState paths from every token position, moves
 * them through the array one token at a time and drops paths that fail a test, hit an already
 * typed token or break a type constraint. Paths that reach accept are collected, and the winner's
 * recorded types are written onto the contiguous run of tokens it consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Spicy.Standardization.StreetParsing
{
	public class StreetTokenMatcher
	{
		/// <summary>
		/// One automaton node. Func tests a token and TargetStateNum is where a successful test
		/// leads. When AutoAdvance is set the node also has an empty move to AutoTargetNum, which
		/// is how optional and repeated elements are encoded. MatchTokenNum is the pattern element
		/// index used to look up the type a match assigns.
		/// </summary>
		private class NFAState
		{
            private bool _autoAdvance;
            private int _autoTargetNum;
            private bool _failState;
			private bool _acceptState;
			private int _targetStateNum;
			private int _stateNum;
			private int _matchTokenNum;
			private IStreetTokenFunctor _func;

			public NFAState(bool autoAdvance, IStreetTokenFunctor func)
			{
                _autoAdvance        = autoAdvance;
				_func				= func;
				_failState			= false;
				_acceptState		= false;
			}

            /// <summary>
            /// Each read builds a new instance. The fail and accept nodes use an always-false test,
            /// so any path left in either is dropped at the next token.
            /// </summary>
            public static NFAState DefaultFailState
			{
				get { return new NFAState(false, true); }
			}

            public static NFAState DefaultAcceptState
			{
				get { return new NFAState(true, false); }
			}          

			public bool AutoAdvance
			{
				get { return _autoAdvance; }
			}			

			public int AutoTargetNum
			{
				get { return _autoTargetNum; }
				set { _autoTargetNum = value; }
			}

			public int TargetStateNum
			{
				get { return _targetStateNum; }
				set { _targetStateNum = value; }
			}

			public int StateNum
			{
				get { return _stateNum; }
				set { _stateNum = value; }
			}

			public int MatchTokenNum
			{
				get { return _matchTokenNum; }
				set { _matchTokenNum = value; }
			}

			public IStreetTokenFunctor Func
			{
				get { return _func; }
			}

			public override string ToString()
			{
				if (_failState)		return "FailState";
				if (_acceptState)	return "AcceptState";

				StringBuilder sb = new StringBuilder();

				sb.Append("Num: "		+ _stateNum.ToString());
				sb.Append(" Match: "	+ _func.GetType().Name);
				sb.Append(" Target: "	+ _targetStateNum.ToString());

				if (_autoAdvance) sb.Append(" AutoTarget: "	+ _autoTargetNum.ToString());

				sb.Append(" MatchIdx: "	+ _matchTokenNum.ToString());

				return sb.ToString();				
			}

			/// <summary>
			/// Accept and fail nodes get the fixed numbers 1 and 0, matching the slots BuildNFA
			/// puts them in.
			/// </summary>
			private NFAState(bool acceptState, bool failState)
			{
				_failState		= failState;
				_acceptState	= acceptState;
				_autoAdvance	= false;
				_func			= new AlwaysFalseFunctor();

				if (acceptState) _stateNum = StreetTokenMatcher.AcceptState;
				if (failState)   _stateNum = StreetTokenMatcher.FailState;
			}

			private class AlwaysFalseFunctor : IStreetTokenFunctor
			{
				public bool Match(StreetToken token)
				{
					return false;
				}
			}			
		}
		
		/// <summary>
		/// One live path through the automaton: the node it sits on, the types assigned so far (one
		/// per consumed token, in order), MatchIndex into _matchTypes for the node's element, its
		/// count of definite-type matches and the token index where it began.
		/// </summary>
		private class CurrentState
		{
			private NFAState            _nfaState;
			private List<StreetTokenType>  _seenTypes;
			private int                 _matchIndex;
            private int                 _defMatches;
            private int                 _tokenStartIndex;

			public CurrentState(NFAState nfaState)
			{				
				NFAState   = nfaState;
				_seenTypes   = null;
			}

            public CurrentState(NFAState nfaState, int tokenIndex)
            {
                NFAState            = nfaState;
                _tokenStartIndex    = tokenIndex;
            }

			public CurrentState(NFAState nfaState, List<StreetTokenType> seenTypes)
			{				
				NFAState   = nfaState;
				_seenTypes = seenTypes;
			}

			public NFAState NFAState
			{
				get { return _nfaState; }
				set	{ _nfaState = value; }
			}

			public int StateNum
			{
				get { return _nfaState.StateNum; }
			}

            public int TokenStartIndex
            {
                get { return _tokenStartIndex; }
                set { _tokenStartIndex = value; }
            }

			/// <summary>
			/// Created empty on first read. The list may be shared with paths spawned from the same
			/// match, so MatchTokens assigns a new copy rather than appending in place.
			/// </summary>
			public List<StreetTokenType> SeenTypes
			{
				get 
				{
					if (_seenTypes == null) _seenTypes = new List<StreetTokenType>();
					return _seenTypes; 
				}
				set { _seenTypes = value; }
			}

			public int MatchIndex
			{
				get { return _matchIndex; }
				set { _matchIndex = value; }
			}

            public int NumDefMatches
            {
                get { return _defMatches; }
                set { _defMatches = value; }
            }

			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("State: " + StateNum.ToString() + " ");
				sb.Append("MatchIdx: " + MatchIndex.ToString() + " ");
                sb.Append("StartToken: " + _tokenStartIndex.ToString() + " ");

				foreach (StreetTokenType type in SeenTypes)
				{
					sb.Append(type.ToString() + " ");
				}

				return sb.ToString();
			}

		}


		/// <summary>
		/// Marks an unbounded maxMatch for the * and + suffixes.
		/// </summary>
		private const int Infinity      = Int32.MaxValue;
		/// <summary>
		/// Fixed slots in the state array. BuildNFA adds the fail node and then the accept node
		/// first so these numbers match their indexes.
		/// </summary>
		private const int FailState     = 0;
		private const int AcceptState   = 1;
		private const int StartState    = 2;

        /// <summary>
        /// Types counted in NumDefMatches. When several paths reach accept, the one with more of
        /// these wins.
        /// </summary>
        private static readonly List<StreetTokenType> _definiteMatches = new List<StreetTokenType>(new[] { StreetTokenType.Ordinal,
                                                                                                            StreetTokenType.PO,
                                                                                                            StreetTokenType.StreetType,
                                                                                                            StreetTokenType.UnitType,
                                                                                                            StreetTokenType.HighwayPrefix });

        private readonly FunctorFactory                 _funcFactory = new FunctorFactory();

		private string                                  _matchString;
		private string                                  _matchTypeString;
		private NFAState[]                              _nfa;
		private List<IStreetTokenFunctor>               _matchFuncs			= new List<IStreetTokenFunctor>();
		private List<StreetTokenType>                      _matchTypes			= new List<StreetTokenType>();
		/// <summary>
		/// Maps a type to N from a "Type:N" entry: a path may hold at most N tokens of that type,
		/// including tokens already typed in the list. A type given a limit twice keeps the last N.
		/// </summary>
		private Dictionary<StreetTokenType, int>            _matchTypeConstraints = new Dictionary<StreetTokenType, int>();

		/// <summary>
		/// Expects "pattern -&gt; types". Without the arrow, splitMatchRule has one entry and
		/// indexing [1] throws, and text after a second arrow is ignored.
		/// </summary>
		public StreetTokenMatcher(string streetGrammar)
		{
			string[] splitMatchRule   = streetGrammar.Split(new[]{"->"}, StringSplitOptions.RemoveEmptyEntries);
             
            string   matchString    = splitMatchRule[0];
            string   matchTypeString = splitMatchRule[1];

            InitMatcher(matchString, matchTypeString);
		}

        public StreetTokenMatcher(string matchString, string matchTypeString)
        {    
            InitMatcher(matchString, matchTypeString);
        }
		
		public override string ToString()
		{
			return _matchString;
		}

		/// <summary>
		/// Returns true only when some path reaches accept, and only then writes types. Existing
		/// types are not cleared first, and TokensMatched is incremented rather than recounted.
		/// </summary>
		public bool MatchTokens(StreetTokenList tokens)
		{
            LinkedList<CurrentState> currStates = new LinkedList<CurrentState>();

            LinkedList<CurrentState> acceptStates = new LinkedList<CurrentState>();

			NFAState autoAdvState = _nfa[StartState];
			NFAState targetState  = null;

            // Seeds one path per token index at the start node, plus one per node reachable from
            // it by empty moves, so a match may begin at any token. Seeds are appended in
            // increasing start index, which the break in the main loop relies on.
            for (int i = 0; i < tokens.Count; i++)
            {
                CurrentState newState = new CurrentState(_nfa[StartState], i);
                currStates.AddLast(newState);
                autoAdvState = _nfa[StartState];

                // this should now be initialized to hold the first 
                // automatic state-advancing state
                while (autoAdvState.AutoAdvance)
                {
                    // Get the state-advancing target state
                    targetState = _nfa[autoAdvState.AutoTargetNum];
                    // Follows empty moves from the start node. For "A? B" the start node
                    // auto-advances to B's node, so a path at B with the same start index is
                    // seeded too.
                    newState = new CurrentState(targetState, i);
                    // The start node's own seed keeps the default MatchIndex of 0, which equals
                    // its MatchTokenNum because the first element has index 0.
                    newState.MatchIndex = targetState.MatchTokenNum;
                    currStates.AddLast(newState);

                    autoAdvState  = targetState;
                }
            }

            LinkedListNode<CurrentState> currNode = null;

            // loop through all tokens
            for (int tokIdx = 0; tokIdx < tokens.Count; tokIdx++)
			{
				StreetToken curToken = tokens[tokIdx];

                // for every current state
                currNode = currStates.First;

                while (currNode != null)         
				{
                    // Paths added during a pass go to the front with a start index no later than
                    // tokIdx, while unstarted seeds stay behind them in increasing order. That is
                    // why the first seed with a later start can end the pass.
                    if (currNode.Value.TokenStartIndex > tokIdx)
                    {
                        // no use looping anymore, the states are ordered by token start index
                        break;
                    }

                    int        currStateNum = currNode.Value.StateNum;

					NFAState            currState    = _nfa[currStateNum];
					CurrentState        currStateObj = currNode.Value;
					
					// A path is dropped if its test fails or if it lands on a typed token. Every
					// surviving path has therefore consumed a contiguous run starting at
					// TokenStartIndex.
					if (currState.Func.Match(curToken))
					{
						if (curToken.TokenType != StreetTokenType.None)
						{
                            // a token that already has a type cannot be matched again
                            currNode = RemoveThisStateNode(currStates, currNode);
                            continue;
						}

                        // MatchIndex selects the type paired with the element this node tests.
                        StreetTokenType matchedType = _matchTypes[currStateObj.MatchIndex];

                        // Check for type constraints this may disqualify the match
                        if (curToken.TokenTypeConstraint != StreetTokenType.None &&
                            (curToken.TokenTypeConstraint & matchedType) != matchedType)
                        {
                            currNode = RemoveThisStateNode(currStates, currNode);
                            continue;
                        }

						// track whether the match is "definite"  this is important for determining which match to store for the streetAlgo
                        if (_definiteMatches.Contains(matchedType)) currStateObj.NumDefMatches++;

                        if (ViolatesMatchTypeConstraints(tokens, currStateObj, matchedType))
                        {
                            currNode = RemoveThisStateNode(currStates, currNode);
                            continue;
                        }

                        // we matched, so start advancing to transition states
                        // until we reach one where AutoAdvance if false

						targetState 	  = _nfa[currState.TargetStateNum];

						// Copies before appending because the old list may be shared with sibling
						// paths spawned from an earlier empty move. Appending in place would add
						// this type to their history too.
						List<StreetTokenType> newTypes = new List<StreetTokenType>(currStateObj.SeenTypes);
						newTypes.Add(matchedType);
                        currStateObj.SeenTypes = newTypes;

					    currState       = targetState;
						currStateObj.NFAState   = currState;
						currStateObj.MatchIndex = targetState.MatchTokenNum;

						// The accept node has AutoAdvance false, so an accepted path always leaves
						// the live list here. The continue skips the Next step because
						// RemoveThisStateNode has already returned the following node.
						if (currStateObj.StateNum == AcceptState)
						{
							// just moved this CS to the Accept state, move into the separate list
							acceptStates.AddFirst(new LinkedListNode<CurrentState>(currStateObj));

                            currNode = RemoveThisStateNode(currStates, currNode);

							if (!currState.AutoAdvance) continue;
						}
		
						// From the node just reached, follows empty moves: the current path stays
						// on that node while each spawned path moves on, sharing newTypes,
						// NumDefMatches and TokenStartIndex. Example with "A B+ C?" (2 A, 3 B, 4
						// looping B, 5 C, accept 1): a B match at 3 moves the path to 4, which
						// spawns a path at 5, which in turn spawns an accepted path.
						while (currState.AutoAdvance)
						{
							// Get the state-advancing target state
							targetState = _nfa[currState.AutoTargetNum];							
							CurrentState newState = new CurrentState(targetState);
                            newState.SeenTypes = newTypes;
                            newState.NumDefMatches = currStateObj.NumDefMatches;
                            newState.TokenStartIndex = currStateObj.TokenStartIndex;

							currState				= targetState;

							if (targetState.StateNum == AcceptState)
							{
                                // An accepted spawn keeps the matching path's MatchIndex because
                                // the accept node has no element of its own.
                                newState.MatchIndex  = currStateObj.MatchIndex;
								acceptStates.AddFirst(new LinkedListNode<CurrentState>(newState));
							}
							else
							{
							    newState.MatchIndex  = targetState.MatchTokenNum;
								// AddFirst places the spawn ahead of the node being processed, so
								// it is not tested until the next token, as an empty move
								// requires.
								currStates.AddFirst(new LinkedListNode<CurrentState>(newState));
							}
						}
					}
					else
					{
						// this state failed to match, remove this currState and go on
                        currNode = RemoveThisStateNode(currStates, currNode);
						continue;
					}

                    currNode = currNode.Next;
				} // foreach current states
			} // foreach token
            
			// Picks the winner by most definite matches, then by most typed tokens. The strict
			// comparisons keep the first one on a full tie, which is the most recently accepted
			// since accepts go in at the front. Example: a path with 1 definite match over 3
			// tokens loses to one with 2 definite matches over 2 tokens.
			int mostDefMatches = -1;
			int currHighAcceptCount     = -1;
			CurrentState accState       = null;

			// find state in acceptStates with the largest number of SeenTypes
			// among the states with the highest number of defMatches
			foreach (CurrentState cs in acceptStates)
			{
				if (cs.NumDefMatches > mostDefMatches)
				{   
                    mostDefMatches = cs.NumDefMatches;
					currHighAcceptCount = cs.SeenTypes.Count;
					accState            = cs;
				}
				else if (cs.NumDefMatches == mostDefMatches && cs.SeenTypes.Count > currHighAcceptCount)
				{                
					currHighAcceptCount = cs.SeenTypes.Count;
					accState            = cs;
				}
			}

			// tokenize
			bool tokenized	= accState != null;

			if (tokenized)
			{
				// SeenTypes[j] belongs to token TokenStartIndex + j. Tokens outside that run keep
				// their current types.
				for (int j = 0; j < accState.SeenTypes.Count; j++)
				{
					tokens[j + accState.TokenStartIndex].TokenType = accState.SeenTypes[j];
					tokens.TokensMatched++;
				}

				return true;
			}

			return tokenized;
		}

        /// <summary>
        /// Splits both halves on spaces, ignoring runs of spaces, and requires one type per pattern
        /// element because MatchTokenNum indexes _matchTypes by element position.
        /// </summary>
        private void InitMatcher(string matchString, string matchTypeString)
        {            
            _matchString = matchString;
            _matchTypeString = matchTypeString;

            string[] matchStrings = _matchString.Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            string[] matchTypeStrings = _matchTypeString.Split(new[] { ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            if (matchStrings.Length != matchTypeStrings.Length)
                throw new Exception("Grammar File Parse Error: Must have " +
                                    "the same number of match tokens as categories");

            BuildNFA(matchStrings, matchTypeStrings);                        
        }

        /// <summary>
        /// Nodes are appended in increasing StateNum order from 2, so each node's array index
        /// equals its StateNum and targets can be array lookups. sNumCounter is the number the next
        /// element's first node will take and also that element's empty-move target. Enum.Parse and
        /// Int32.Parse throw on an unknown type name or a non-numeric count.
        /// </summary>
        private void BuildNFA(string[] matchStrings, string[] matchTypeStrings)
        {
            IStreetTokenFunctor[] funcs = new IStreetTokenFunctor[matchStrings.Length];

            foreach (var curTypeStr in matchTypeStrings)
            {
                // A "Type:N" entry records the type in order like any other and also sets its
                // limit.
                if (curTypeStr.Contains(":"))
                {
                    // we have a constraint on the # of times this type can match
                    string[] typeConstraint = curTypeStr.Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                    string typeStr = typeConstraint[0];
                    int constraint = Int32.Parse(typeConstraint[1]);

                    StreetTokenType type = (StreetTokenType)Enum.Parse(typeof(StreetTokenType), typeStr);

                    _matchTypes.Add(type);
                    _matchTypeConstraints[type] = constraint;
                }
                else
                {
                    StreetTokenType type = (StreetTokenType) Enum.Parse(typeof (StreetTokenType), curTypeStr);

                    _matchTypes.Add(type);
                }
            }

            List<NFAState> nfaStates = new List<NFAState>();

            // add in the failed state            
            nfaStates.Add(NFAState.DefaultFailState);
            // now add in the accepted state
            nfaStates.Add(NFAState.DefaultAcceptState);

            // the initial state receives StateNum = 2
            int sNumCounter = StartState;

            for (int i = 0; i < matchStrings.Length; i++)
            {
                int minMatch = 1;
                int maxMatch = 1;

                string mStr = matchStrings[i];

                mStr = ParseWildcard(mStr, out minMatch, out maxMatch);

                funcs[i] = _funcFactory.CreateMatchTokenFunctor(mStr);

                NFAState nextState = null; 

                // next, based on minMatch, maxMatch construct the matching "states" 
                int autoTargetNum = 0;

                // Example for B+ at sNumCounter 3 with a later element: one plain node 3 leading
                // to 4, then an auto node 4 looping to itself with an empty move to 5. For B*
                // there is only an auto node 3 looping to itself with an empty move to 4.
                if (maxMatch == Infinity)
                {
                    //  + or * operator
                    // construct only "minMatch" states...
                    // then construct an additional one that has
                    // a targetState equal to its state-number
                    // also make it auto-advance as an epsilon transition
                    // it conceptually represents the state of having 
                    // consumed "minMatch" tokens and having an infinite number
                    // that could follow

                    if (i == matchStrings.Length - 1)
                    {
                        //1-index to indicate accept state
                        autoTargetNum = AcceptState;
                    }
                    else
                    {
                        // Skips past the minMatch plain nodes and the one looping node, so the
                        // next element starts right after them.
                        autoTargetNum = sNumCounter + minMatch + 1;
                    }

                    int j = 0;
                    for(; j < minMatch; j++)
                    {                        
                        nextState = new NFAState(false,        /* autoAdvance */
                                                 funcs[i]);    /* tokenMatchFunctor */
                        nextState.TargetStateNum = sNumCounter + j + 1;
                        nextState.StateNum       = sNumCounter + j;                        
                        nextState.MatchTokenNum = i;
                        nfaStates.Add(nextState);
                    }                   

                    nextState = new NFAState(true,        /* autoAdvance */
                                             funcs[i]);   /* tokenMatchFunctor */
                    nextState.TargetStateNum = sNumCounter + minMatch; 
                    nextState.StateNum       = sNumCounter + minMatch;
                    nextState.AutoTargetNum  = autoTargetNum;
                    nextState.MatchTokenNum  = i;

                    nfaStates.Add(nextState);
                }
                else
                {
                    //  '?' operator, or *no* operator ('m' = 1)
                    // construct "maxMatch" states, ...
                    // want to build auto-advance transitions 
                    // mirroring the straight-advance transitions 
                    // at every index greater than "minMatch" + state-token-match
                    if (i == matchStrings.Length - 1)
                    {
                        // 1-index to indicate accept state
                        autoTargetNum = AcceptState;
                    }
                    else
                    {
                        // the next state's start
                        autoTargetNum = sNumCounter + maxMatch;
                    }

                    // Example for A? at sNumCounter 3, not last: one auto node 3 whose match and
                    // empty move both lead to 4. A plain element gives one non-auto node whose
                    // match leads to the next element.
                    int j = 0;
                    for(; j < maxMatch; j++)
                    {                        
                        if (j < minMatch)
                        {
                            nextState = new NFAState(false,
                                                     funcs[i]);
                        }
                        else
                        {                        
                            // need to auto-advance to next state
                            nextState = new NFAState(true,
                                                     funcs[i]);
                            nextState.AutoTargetNum  = autoTargetNum;
                        }    

                        nextState.MatchTokenNum = i;
                        if (j == maxMatch - 1)
                        {
                            // The last node of the element hands off to the next element's first
                            // node, or to accept for the final element.
                            nextState.TargetStateNum = autoTargetNum;
                        }
                        else
                        {
                            nextState.TargetStateNum = sNumCounter + j + 1;
                        }
                        nextState.StateNum = sNumCounter + j;
                            
                        nfaStates.Add(nextState);
                    }
                }                

                // For the final element this becomes AcceptState, but the loop ends there so it is
                // never used as a state number.
                sNumCounter = autoTargetNum;
            }

            _nfa = nfaStates.ToArray();
        }

        /// <summary>
        /// Strips one trailing ?, * or + and reports the count range: ? gives 0..1, * gives
        /// 0..Infinity, + gives 1..Infinity and no suffix gives 1..1. Only the last character is
        /// examined, and the rest goes to the functor factory unchanged.
        /// </summary>
        private static string ParseWildcard(string mStr, out int minMatch, out int maxMatch)
        {
            minMatch = 1;
            maxMatch = 1;

            if (mStr.EndsWith("?"))
            {
                minMatch = 0;
                maxMatch = 1;
                mStr     = mStr.Substring(0, mStr.Length - 1);
            }

            else if (mStr.EndsWith("*"))
            {
                minMatch = 0;
                maxMatch = Infinity;
                mStr     = mStr.Substring(0, mStr.Length - 1);
            }

            else if (mStr.EndsWith("+"))
            {
                minMatch = 1;
                maxMatch = Infinity;
                mStr     = mStr.Substring(0, mStr.Length - 1);
            }           

            return mStr;
        }

        /// <summary>
        /// Counts tokens in the list already typed as matchedType, scanned only when TokensMatched
        /// is positive, plus this path's earlier matches of it; reaching the limit means this match
        /// would exceed it. Example: with StreetType:1, a path already holding one StreetType gets
        /// 1 &gt;= 1 and is rejected. The same happens when an earlier MatchTokens call typed a
        /// StreetType token in the list.
        /// </summary>
        private bool ViolatesMatchTypeConstraints(StreetTokenList tokens, CurrentState curState, StreetTokenType matchedType)
        {
            int instancesOfTypeMatched = 0;

            if (_matchTypeConstraints.ContainsKey(matchedType))
            {
                int constraint = _matchTypeConstraints[matchedType];

                if (tokens.TokensMatched > 0)
                {
                    foreach (StreetToken tok in tokens)
                    {
                        if (tok.TokenType == matchedType)
                        {
                            instancesOfTypeMatched++;
                        }
                    }
                }

                foreach (StreetTokenType type in curState.SeenTypes)
                {
                    if (type == matchedType)
                    {
                        instancesOfTypeMatched++;
                    }
                }

                // we're about to do a state advance that would be the Nth instance
                // of this one

                if (instancesOfTypeMatched >= constraint)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the following node before removal, so the caller can continue from it without
        /// calling Next on a detached node.
        /// </summary>
        private static LinkedListNode<CurrentState> RemoveThisStateNode(LinkedList<CurrentState> statesList,
                                                               LinkedListNode<CurrentState> currentNode)
        {
            LinkedListNode<CurrentState> nextNode = currentNode.Next;
            statesList.Remove(currentNode);
            return nextNode;
        }

	}
}
