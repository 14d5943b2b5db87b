/*
 * Parses command-line tokens into a map from option name to value. A token starting with '-' or
 * '/' opens a new option, with those leading characters stripped. Following tokens become its
 * value, joined with commas when there are several, and an option with no following tokens maps to
 * null. CheckArgList validates the parsed names against allowed abbreviation/full pairs.
 * TryGetArgument and GetArgument read a value by either spelling.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxlaNo.ArgParser
{
	public class ArgTextParser
	{
		private readonly Dictionary<string, string> _argMap = new Dictionary<string, string>( StringComparer.Ordinal );

		public ArgTextParser( IEnumerable<string> args )
		{
			string option = null;
			string value = null;

			// Example: -f a b /x gives f = "a,b" and x = null. Tokens before the first option are
			// dropped, because option is still null when they are flushed.
			foreach( var arg in args )
			{
				if( IsArgName( arg ) )
				{
					TryAddArgument( option, value );

					option = arg.TrimStart( '-', '/' );
					value = null;
				}
				else if( value == null )
				{
					value = arg;
				}
				else
				{
					value = string.Concat( value, ',', arg );
				}
			}

			TryAddArgument( option, value );
		}

		public void CheckArgList( ICollection<Tuple<string, string>> abbrevFull )
		{
			foreach( var tuple in abbrevFull )
			{
				string abbrev = tuple.Item1;
				string full = tuple.Item2;

				// Supplying both spellings of one option is rejected, unless the pair uses the
				// same string for both.
				if( _argMap.ContainsKey( abbrev ) && _argMap.ContainsKey( full ) && !string.Equals( abbrev, full ) )
				{
					throw new ArgParserException( "Cannot contain both '" + abbrev + "' and '" + full + "'" );
				}
			}

			foreach( var argKey in _argMap.Keys )
			{
				if( !IsKnownArgKey( abbrevFull, argKey ) )
				{
					throw new ArgParserException( "Argument '" + argKey + "' is not known " );
				}
			}
		}

		private static bool IsKnownArgKey( IEnumerable<Tuple<string, string>> abbrevFull, string argKey )
		{
			return abbrevFull.Any( abbrevFullTuple => ( abbrevFullTuple.Item1 == argKey ) || ( abbrevFullTuple.Item2 == argKey ) );
		}

		/// <summary>
		/// The abbreviation wins when both spellings are present. Both names are first trimmed of
		/// '/', '\' and '-' so they match the stored keys, which are compared case-sensitively.
		/// </summary>
		public bool TryGetArgument( string abbrev, string full, out string value )
		{
			abbrev = abbrev.Trim( '/', '\\', '-' );
			full = full.Trim( '/', '\\', '-' );

			if( _argMap.ContainsKey( abbrev ) )
			{
				value = _argMap[ abbrev ];
				return true;
			}

			if( _argMap.ContainsKey( full ) )
			{
				value = _argMap[ full ];
				return true;
			}

			value = null;
			return false;
		}

		public string GetArgument( string abbrev, string full )
		{
			string value;
			return ( TryGetArgument( abbrev, full, out value ) ) ? value : null;
		}

		private static bool IsArgName( string arg )
		{
			return arg.StartsWith( "-" ) || arg.StartsWith( "--" ) || arg.StartsWith( "/" );
		}

		private void TryAddArgument( string option, string value )
		{
			if( !string.IsNullOrEmpty( option ) )
			{
				if( _argMap.ContainsKey( option ) )
				{
					throw new ArgParserException( "Duplicate argument '" + option + "'" );
				}

				_argMap.Add( option, value );
			}
		}

		public int Count
		{
			get { return _argMap.Keys.Count; }
		}
	}
}
