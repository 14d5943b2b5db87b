/*
 * Finds the file on disk that a type's assembly was loaded from, using the assembly's CodeBase.
 */
using System.IO;
using System.Linq;
using System.Reflection;
namespace IxlaNo.Reflection
{
	public static class TypeExtensions
	{
		public static FileInfo GetLocalAssemblyFile(this System.Type type)
		{
			var assembly = Assembly.GetAssembly(type);
			var codeBase = assembly.CodeBase;

			// Without a CodeBase there is no path to resolve, so the method throws.
			if (string.IsNullOrEmpty(codeBase))
			{
				throw new System.InvalidOperationException(string.Format("No CodeBase for {0}, probably because it's loaded from the GAC.", assembly.FullName));
			}

			System.Uri uri;
			// Only file URIs map to a local path; any other scheme throws.
			if (System.Uri.TryCreate(assembly.CodeBase, System.UriKind.Absolute, out uri))
			{
				if (uri.Scheme == "file")
				{
					return new FileInfo(uri.LocalPath);
				}
				else
				{
					throw new System.InvalidOperationException("Cannot reference files from remote assembly CodeBase: " + uri);
				}
			}
			else
			{
				// A CodeBase that is not an absolute URI is taken as a plain path and must name an
				// existing file.
				var localFile = new FileInfo(codeBase);
				if (!localFile.Exists)
				{
					throw new System.InvalidOperationException("Could not resolve assembly CodeBase to an existing file: " + codeBase);
				}

				return localFile;
			}
		}
	}
}
