using System;
using System.Collections.Generic;
using System.IO;
using Spicy.Primitives;
using Spicy.Standardization.StreetParsing;
using System.Reflection;

namespace Spicy.Standardization
{
	public class StreetStandardizer : IStandardizer
	{

		#region fields

		private StreetTokenFactory _tokenFactory;

		private readonly string _streetFieldName = "Street";

		readonly List<StreetTokenMatcher> _matchers = new List<StreetTokenMatcher>();

		#endregion

		#region Construction

		public StreetStandardizer()
		{
			InitializeStreetStandardizer();
		}

		#region Initialization

		/// <summary>
		/// Loads the resource names fixed below; a missing resource returns a null stream and fails
		/// construction.
		/// </summary>
		private void InitializeStreetStandardizer()
		{
			Assembly a = Assembly.GetExecutingAssembly();

			//setup down the token factory
			using (Stream abbrevStream = a.GetManifestResourceStream("Spicy.Abbreviations.xml"))
			using (Stream wordsStream = a.GetManifestResourceStream("Spicy.EnglishWords.txt"))
				_tokenFactory = new StreetTokenFactory(abbrevStream, wordsStream);

			//read all the matching grammars out of the text file
			using (Stream matchStream = a.GetManifestResourceStream("Spicy.StreetParseGrammars.txt"))
			using (StreamReader reader = new StreamReader(matchStream))
			{
				string curLine;
				while ((curLine = reader.ReadLine()) != null)
				{
					string curTrimmedLine = curLine.Trim();

					// Blank lines are skipped; each remaining line builds one matcher, and list
					// order sets priority, with a lower index preferred.
					if (!String.IsNullOrEmpty(curTrimmedLine))
						_matchers.Add(new StreetTokenMatcher(curTrimmedLine));
				}
			}
		}

		#endregion

		#endregion

		/// <summary>
		/// Take the input field, and split it into typed street tokens.
		/// </summary>
		public Field[] Standardize(Field inputField)
		{
			//filter for stupid input
			if (Field.IsNullField(inputField))
				return new Field[] { };

			// Only fields named exactly "Street" are parsed; any other field is returned as it is.
			if (inputField.Name != _streetFieldName)
				return new Field[] { inputField };

			//split the incoming field into tokens
			StreetTokenList tokenList = _tokenFactory.CreateTokens(inputField.Value.ToString().ToUpper());

			//match the split up tokens against known match grammars
			if (StandardizeStreetTokens(ref tokenList))
			{
				//convert the big long list of tokens back into a formatted string
				return BuildOutputFields(tokenList);
			}
			else
				return new Field[] { };
		}

		/// <summary>
		/// Create a standard "Field" type from a token.
		/// </summary>
		Field TokenToField(StreetToken token)
		{
			return new Field(token.TokenType.ToString(), token.TokenString);
		}

		/// <summary>
		/// Create and return an array of output fields
		/// </summary>
		private Field[] BuildOutputFields(List<StreetToken> tokens)
		{
			return Array.ConvertAll(tokens.ToArray(), TokenToField);
		}

		#region tokenStandardization

		/// <summary>
		/// Match the input tokens against all the possible "best result" standardizers, and then return the
		/// best one.  Returns false if no suitable matching grammar was found.
		/// 
		/// Using "ref" for now since I haven't decided whether this statement should modify the underlying 
		/// object.  It's slightly less confusing than modifying and returning the value.
		/// </summary>
		private bool StandardizeStreetTokens(ref StreetTokenList seenTokens)
		{
			// int.MaxValue means no match found yet; RunMatchersRecursive lowers it so later tries
			// only accept earlier-indexed matchers.
			int curMatcher = int.MaxValue;
			StreetTokenType[] curGoodResults = null;

			//this is the most performant codepath
			seenTokens.SetGoodCharFlags();
			// Tries the tokenization as given first, and only when every token is flagged as
			// having good characters.
			if (seenTokens.AllGoodChars && RunMatchers(ref curGoodResults, ref curMatcher, seenTokens))
			{
				seenTokens.SetTokenTypes(curGoodResults);
				return true;
			}

			//this is the next most performant codepath
			List<StreetTokenList> goodCombinations = seenTokens.AllGoodPossible;

			bool foundAnyMatch = false;
			// Stops at the first combination that lacks all good characters, so any good
			// combinations after it are never tried.
			for (int i = 0; i < goodCombinations.Count && goodCombinations[i].AllGoodChars; i++)
			{
				goodCombinations[i].SetGoodCharFlags();
				if (RunMatchers(ref curGoodResults, ref curMatcher, goodCombinations[i]))
				{
					foundAnyMatch = true;
					// A later success can replace seenTokens only by reaching a lower matcher
					// index, since curMatcher narrows after each hit.
					seenTokens = goodCombinations[i];
				}
			}
			if (!seenTokens.AllGoodChars)
			{ //try the standard tokenization.
				seenTokens.ClearGoodCharFlags();
				foundAnyMatch = RunMatchers(ref curGoodResults, ref curMatcher, seenTokens);
			}

			if (foundAnyMatch)
			{
				seenTokens.SetTokenTypes(curGoodResults);
				return true;
			}

			//fall back to all possible combinations.  This becomes really bad really quickly, because the 
			//number of possibilities gets too high
			List<StreetTokenList> completePossibilities = seenTokens.AllPossible;
			// The full-combination search is built before flags are cleared, and the original
			// tokens are matched again before every combination.
			seenTokens.ClearGoodCharFlags();
			foundAnyMatch = RunMatchers(ref curGoodResults, ref curMatcher, seenTokens);

			for (int i = 0; i < completePossibilities.Count; i++)
			{
				completePossibilities[i].ClearGoodCharFlags();
				if (RunMatchers(ref curGoodResults, ref curMatcher, completePossibilities[i]))
				{
					foundAnyMatch = true;
					seenTokens = completePossibilities[i];
				}
			}

			if (foundAnyMatch)
				seenTokens.SetTokenTypes(curGoodResults);

			return foundAnyMatch;
		}

		/// <summary>
		/// Run all the working matchers against the input tokens to see if any match.  Replace the token types with
		/// with the token type set, and the matcher index with the correct matcher index
		/// </summary>
		private bool RunMatchers(ref StreetTokenType[] seenTypes, ref int matcherIndex, StreetTokenList curTokens)
		{
			//need to set the index as well as the types
			curTokens.ClearTokenTypes();
			if (RunMatchersRecursive(ref seenTypes, ref matcherIndex, curTokens, 0))
			{
				//the seenTypes and matcher index are set correctly by this method , 
				//so just change the underlying StreetTokenlist  
				curTokens.SetTokenTypes(seenTypes);

				return true;
			}
			else
				return false;
		}


		/// <summary>
		/// Test the seen tokens against ALL of the working matchers, and find the "best"
		/// result.  At this time, best result means:
		/// 
		/// 1) all of the tokens recognized (the matched an element from the matcher)
		/// 2) The token pattern is shortest possible pattern
		/// 
		/// </summary>
		private bool RunMatchersRecursive(ref StreetTokenType[] seenTypes, ref int matcherIndex, StreetTokenList curTokens, int startFrom)
		{
			// Matchers at or beyond the best index found so far are skipped, which prunes the
			// search.
			int lowestMatcherIndexFound = Math.Min(_matchers.Count, matcherIndex);

			int matcherOrder = startFrom;
			bool gotFurtherMatch = false;
			// Saved so each branch can restore the token types after a recursive attempt.
			StreetTokenType[] stacksTypes = curTokens.GetTokenTypes();

			for (; matcherOrder < lowestMatcherIndexFound; matcherOrder++)
			{
				if (_matchers[matcherOrder].MatchTokens(curTokens))
				{
					// A full match stops the loop, so matcherIndex records the index of the
					// matcher that finished it.
					if (curTokens.AllMatched)
						break;

					//check for further match
					if (RunMatchersRecursive(ref seenTypes, ref matcherIndex, curTokens, matcherOrder + 1))
					{
						// A deeper success tightens the bound for the rest of this loop.
						lowestMatcherIndexFound = Math.Min(_matchers.Count, matcherIndex);
						gotFurtherMatch = true;
					}

					//graft the original elements back into the output stack
					curTokens.SetTokenTypes(stacksTypes);
				}
			}

			if (curTokens.AllMatched)
			{
				seenTypes = curTokens.GetTokenTypes();
				matcherIndex = matcherOrder;
				return true;
			}
			else
			{
				// Types from the deeper match stay in seenTypes even though curTokens has been
				// restored.
				if (gotFurtherMatch) return true;

				curTokens.ClearTokenTypes();
				return false;
			}
		}

		#endregion

	}
}
