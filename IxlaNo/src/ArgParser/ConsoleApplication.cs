/*
 * Runs a console program's main delegate on arguments parsed into a T by ArgParser<T>, turning
 * every exception into console output and a -1 result. Argument errors print the usage message if
 * there is one, otherwise the message; other exceptions print in full. The Action overload yields
 * 0 on success, which its void signature discards.
 */
using System;

namespace IxlaNo.ArgParser
{
	public static class ConsoleApplication
	{
		public static int Execute<T>( string[] args, Func<T, int> main )
			where T : new()
		{
			try
			{
				var argParser = new ArgParser<T>();
				var parsedArgs = argParser.GetArgObject( args );

				return main( parsedArgs );
			}
			catch( ArgParserException ex )
			{
				string usageMessage = ex.UsageMessage;
				if( string.IsNullOrEmpty( usageMessage ) )
				{
					Console.WriteLine( ex.Message );
				}
				else
				{
					Console.WriteLine( usageMessage );
				}
				return -1;
			}
			catch( InvalidArgException ex )
			{
				Console.WriteLine( ex.Message );
				return -1;
			}
			catch( Exception ex )
			{
				Console.WriteLine( ex.ToString() );
				return -1;
			}
		}

		public static void Execute<T>( string[] args, Action<T> main )
			where T : new()
		{
			Execute<T>( args, parsedArgs =>
			{
				main( parsedArgs );
				return 0;
			} );
		}
	}
}
