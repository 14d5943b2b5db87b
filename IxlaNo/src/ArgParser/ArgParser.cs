/*
 * Builds an object of type T from command-line arguments by reflecting over T's public instance
 * properties that carry a CommandLineArgAttribute subclass. The constructor reads those properties
 * once, checks that abbreviations and full names are unique and that each property's type matches
 * what its attribute converts to, and keeps the name pairs for the text parser. GetArgObject then
 * hands the raw arguments to an ArgTextParser and lets each attribute find its value, convert it
 * through the delegate its subclass installed, and assign the property. Any ArgParserException on
 * the way gets a usage text attached before it is rethrown, so callers can print it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using IxlaNo.EnumerableExtensions;

namespace IxlaNo.ArgParser
{
    /// <summary>
    /// Parses arguments into a new T; T needs a public parameterless constructor because each call
    /// creates a fresh instance.
    /// </summary>
    public class ArgParser<T> where T : new()
    {
        /// <summary>
        /// Property/attribute pairs in the order GetProperties returned them; filled once by the
        /// constructor and read by both parsing and usage printing.
        /// </summary>
        private readonly Tuple<PropertyInfo, CommandLineArgAttribute>[] _commandLineAttributes;

        private static readonly BindingFlags _propBind = BindingFlags.Instance | BindingFlags.Public;
        /// <summary>
        /// Abbreviation/full-name pairs in the same order as _commandLineAttributes, handed to the
        /// text parser on every parse.
        /// </summary>
        private readonly List<Tuple<string, string>> _abbrevFullList = new List<Tuple<string, string>>();

        /// <summary>
        /// Returns a populated T, or throws an ArgParserException whose UsageMessage already holds
        /// the printable usage text.
        /// </summary>
        public T GetArgObject(string[] args)
        {
            try
            {
                // Help switches are checked before any parsing so that help works even when the
                // other arguments are malformed; the help flag on the exception suppresses the
                // "Error:" line in the usage text.
                if (args.Contains("-?") || args.Contains("/?") ||
                    args.Contains("-h") || args.Contains("--help"))
                    throw new ArgParserException("Print Help", true);

                var parser = new ArgTextParser(args);
                // Passes every registered name pair to the text parser before any value is read.
                parser.CheckArgList(this._abbrevFullList);
                var argObject = new T();

                foreach (var commandLineAttribute in _commandLineAttributes)
                {
                    var prop = commandLineAttribute.Item1;
                    var attr = commandLineAttribute.Item2;

                    string arg;
                    // Because this check runs before ProcessAttribute, a missing required argument
                    // produces this message rather than the one from ThrowRequiredException.
                    if (attr.IsRequired &&
                        !parser.TryGetArgument(attr.Abbreviation, attr.FullName, out arg))
                        throw new ArgParserException(attr.FullName + " argument required ");

                    // The attribute looks up its own value, converts it and sets the property, so
                    // conversion errors surface here as ArgParserException.
                    attr.ProcessAttribute(argObject, prop, parser);
                }

                return argObject;
            }
            catch (ArgParserException argParserEx)
            {
                // The same exception is used to build the text, so it starts with "Error:
                // <message>" unless help was requested.
                argParserEx.UsageMessage = GetUsageString(argParserEx);

                // A bare rethrow keeps the original stack trace.
                throw;
            }
        }

        #region Methods to Display the Arguments

        /// <summary>
        /// Writes the usage text to the console; with an exception that is not a help request, the
        /// error message is printed first.
        /// </summary>
        public void PrintUsage(ArgParserException argException = null)
        {
            PrintUsageMessage(Console.Out, argException);
        }

        /// <summary>
        /// Shared by console printing and GetUsageString so both produce identical text: optional
        /// error line, program name, optional description, then the argument list.
        /// </summary>
        private void PrintUsageMessage(TextWriter writer, ArgParserException exception = null)
        {
            if (exception != null && !exception.HelpRequested)
                writer.WriteLine("Error: " + exception.Message);

            // Uses the running executable's module name rather than a fixed program name.
            writer.WriteLine(Process.GetCurrentProcess().MainModule.ModuleName + " usage: " );
            var descString = GetProgramDescription();
            if (!string.IsNullOrEmpty(descString))
                writer.WriteLine("Description: " + descString);

            writer.WriteLine("Arguments:");

            PrintArgList(writer, _commandLineAttributes);
        }

        /// <summary>
        /// Captures the usage text in memory by pointing the same printer at a StringWriter.
        /// </summary>
        private string GetUsageString(ArgParserException argException = null)
        {
            StringBuilder stringBuilder = new StringBuilder();
            var stringwriter = new StringWriter(stringBuilder);

            PrintUsageMessage(stringwriter, argException);

            return stringBuilder.ToString();
        }


        /// <summary>
        /// Reads and validates T's attributed properties; a duplicate name, a missing abbreviation
        /// or a mismatched property type throws ArgParserException here, before any parse.
        /// </summary>
        public ArgParser()
        {
            // ToArray forces the lazy reader, so its "Abbreviation is required" exception is
            // thrown by this constructor rather than later.
            _commandLineAttributes = ReadCommandLineAttributesFromType().ToArray();
            foreach (var attrAndProp in _commandLineAttributes)
            {
                var prop = attrAndProp.Item1;
                var attr = attrAndProp.Item2;

                // Each attribute matches itself once, so a count above one means a duplicate; the
                // comparison is ordinal, so "v" and "V" are distinct abbreviations.
                if (_commandLineAttributes.Count(
                    arg => arg.Item2.Abbreviation.Equals(attr.Abbreviation, StringComparison.Ordinal)) > 1)
                    throw new ArgParserException("Abbreviation " + attr.Abbreviation + " registered more than once");

                if (_commandLineAttributes.Count(
                    arg => arg.Item2.FullName.Equals(attr.FullName, StringComparison.Ordinal)) > 1)
                   throw new ArgParserException("FullName " + attr.FullName + " registered more than once");

                // Example: an IntArgAttribute on an int? property is not matched directly because
                // int? is not in ExpectedTypes, but its generic argument int is, so it is
                // accepted; on a long property it throws.
                if (!attr.ExpectedTypes.Contains(prop.PropertyType))
                {
                    //Also allow Nullable version of ExpectedType (which could be represented by either prop.UnderingType or Nullable.GetUnderlyingType(prop.PropertyType))
                    bool success = false;

                    if (prop.PropertyType.IsValueType && prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        Type underlyingTypeOfNullable = prop.PropertyType.GetGenericArguments()[0];
                        if (attr.ExpectedTypes.Contains(underlyingTypeOfNullable))
                        {
                            success = true;
                        }
                    }

                    if (!success)
                        throw new ArgParserException("Unexpected type in property " + prop.Name + " with attribute " +
                                                     attr.GetType().Name);
                }

                _abbrevFullList.Add(Tuple.Create(attr.Abbreviation, attr.FullName));
            }
        }

        /// <summary>
        /// One line per argument: flags show "-a (--Name): help", value arguments also show
        /// "&lt;name&gt;" in lower case, then an optional default and, on a second line, the
        /// allowed values.
        /// </summary>
        private static void PrintArgList(TextWriter writer, 
            IEnumerable<Tuple<PropertyInfo, CommandLineArgAttribute>> argList)
        {
            foreach (var attrAndProp in argList)
            {
                var prop = attrAndProp.Item1;
                var attr = attrAndProp.Item2;

                //Print argument line
                if (attr is FlagArgAttribute)
                    writer.Write("\t-{0} (--{1}): {2}",
                        attr.Abbreviation, attr.FullName, attr.HelpString);
                else
                    writer.Write("\t-{0} (--{1}) <{2}>: {3}",
                        attr.Abbreviation, attr.FullName, attr.FullName.ToLower(), attr.HelpString);

                //Print default value
                if (attr.HasDefaultValue)
                    writer.Write(" (Default: \"{0}\")", attr.DefaultValue);

                //Print possible values
                var attrHasValues = attr as IArgAttributeHasValues;
                // Only string-based attributes implement IArgAttributeHasValues; others skip this
                // block.
                if (attrHasValues != null && HasPossibleValues(attrHasValues))
                {
                    var valueString = string.Join(", ", attrHasValues.PossibleValues);
                    // Array-typed properties, such as a StringListArgAttribute's string[], are
                    // labelled "Multi-valued" because several listed values may be given together.
                    var typePrefix = prop.PropertyType.IsArray ? "Multi-valued" : "Possible Values";
                    writer.WriteLine();
                    // Example: PossibleValues {"a","b"} on a string property prints "\t\tPossible
                    // Values: ( a, b )".
                    writer.Write("\t\t{1}: ( {0} )", valueString, typePrefix);
                }

                writer.WriteLine();
            }
        }

        /// <summary>
        /// False for a missing attribute, a null list or an empty list, so no empty "( )" line is
        /// printed.
        /// </summary>
        private static bool HasPossibleValues(IArgAttributeHasValues attributeWithValues)
        {
            if (attributeWithValues == null) return false;

            if (attributeWithValues.PossibleValues == null) return false;
            if (attributeWithValues.PossibleValues.Length == 0) return false;

            return true;
        }
        /// <summary>
        /// Takes the first ProgramDescriptionAttribute declared directly on T; an empty result
        /// makes the usage text omit the Description line.
        /// </summary>
        private static string GetProgramDescription()
        {
            var progDescattr = typeof(T).GetCustomAttributes(typeof(ProgramDescriptionAttribute), false);
            if (progDescattr.Length == 0)
                return string.Empty;

            return (progDescattr[0] as ProgramDescriptionAttribute).Description;
        }

        #endregion

        /// <summary>
        /// Lazily yields each public instance property of T that carries a CommandLineArgAttribute,
        /// using only the first such attribute on it.
        /// </summary>
        private static IEnumerable<Tuple<PropertyInfo, CommandLineArgAttribute>> ReadCommandLineAttributesFromType()
        {
            var props = typeof(T).GetProperties(_propBind);

            foreach (var prop in props)
            {
                if (!prop.IsDefined(typeof(CommandLineArgAttribute), false))
                    continue;

                var attr = prop.GetCustomAttributes(typeof(CommandLineArgAttribute), false)[0] 
                    as CommandLineArgAttribute;
                if (attr == null)
                    continue;

                // The abbreviation is mandatory because it is the fallback full name and the key
                // used for duplicate checks and lookup.
                if (string.IsNullOrEmpty(attr.Abbreviation))
                    throw new ArgParserException("Abbreviation is required");

                // Example: [IntArg(Abbreviation = "n")] with no full name becomes "-n (--n) <n>"
                // in the usage text.
                if (string.IsNullOrEmpty(attr.FullName))
                    attr.FullName = attr.Abbreviation;

                yield return Tuple.Create(prop, attr);
            }
        }
    }

    /// <summary>
    /// Base for every argument kind: it holds the names, the required flag, the default value and
    /// the accepted property types, and applies a conversion delegate that each subclass installs
    /// in its constructor.
    /// </summary>
    public abstract class CommandLineArgAttribute : Attribute
    {
        private object _defaultValue;
        private readonly List<Type> _expectedTypes = new List<Type>();
        private GetArgObjectDelegate _argObjectDelegate;

        protected CommandLineArgAttribute()
        {
        }

        protected CommandLineArgAttribute(string abbreviation, string fullName)
        {
            FullName = fullName;
            Abbreviation = abbreviation;
        }

        public string FullName { get; set; }
        public string Abbreviation { get; set; }

        /// <summary>
        /// Enforced twice: by ArgParser before processing and by ProcessAttribute.
        /// </summary>
        public bool IsRequired { get; set; }
        public bool IsOptional { get { return !IsRequired;  } }

        public object DefaultValue
        {
            get { return _defaultValue; }
            set { _defaultValue = value; }
        }

        /// <summary>
        /// A default is treated as present only when non-null, so a null default is never printed
        /// in usage.
        /// </summary>
        public bool HasDefaultValue { get { return _defaultValue != null; } }

        /// <summary>
        /// Property types this attribute can assign; subclasses add theirs in the constructor, and
        /// ArgParser also accepts Nullable of any of them.
        /// </summary>
        public List<Type> ExpectedTypes
        {
            get { return _expectedTypes; }
        }

        public string HelpString { get; set; }

        /// <summary>
        /// Turns the raw argument text into the value to assign; subclasses must set it before
        /// ProcessAttribute runs.
        /// </summary>
        protected GetArgObjectDelegate ArgObjectDelegate
        {
            get { return _argObjectDelegate; }
            set { _argObjectDelegate = value; }
        }

        protected void ThrowRequiredException()
        {
            throw new ArgParserException(
                "Could not find required attribute -" + Abbreviation + "/" + "--" + FullName);
        }

        /// <summary>
        /// Starts from DefaultValue, replaces it with the converted argument when one is found,
        /// throws when a required one is missing, then adapts the value to a Nullable property
        /// before assigning it.
        /// </summary>
        internal virtual void ProcessAttribute(object argObj, PropertyInfo prop, ArgTextParser parser)
        {
            object propValue = DefaultValue;
            string foundArg;

            if (parser.TryGetArgument(Abbreviation, FullName, out foundArg))
            {
                // The converter may itself return DefaultValue or null for an empty value, as the
                // int, long and string converters do.
                propValue = ArgObjectDelegate(foundArg);
            }
            else if (IsRequired)
            {
                ThrowRequiredException();
            }

            // Nullable int, decimal and bool are wrapped directly; any other nullable type is
            // built by reflection around a value; no value leaves it null.
            if (IsPropertyNullable(prop))
            {
                // Example: an IntArgAttribute on an int? property with no argument and no default
                // gives null and leaves the property null; "-n 5" gives a boxed 5, wrapped as 5.
                if (prop.PropertyType == typeof(Nullable<int>)) { propValue = GetProperNullable<int>(propValue); }
                else if (prop.PropertyType == typeof(Nullable<decimal>)) { propValue = GetProperNullable<decimal>(propValue); }
                else if (prop.PropertyType == typeof(Nullable<bool>)) { propValue = GetProperNullable<bool>(propValue); }
                else if (propValue != null)
                {
                    Type innerType = GetInnerTypeOfNullable(prop);
                    // For other nullable types, such as long?, the value is wrapped by reflection;
                    // a null value skips this and stays null.
                    propValue = Activator.CreateInstance(typeof(Nullable<>).MakeGenericType(innerType), propValue);
                }
            }

            prop.SetValue(argObj, propValue, null);
        }

        /// <summary>
        /// Casts a boxed value to T and wraps it, mapping null to an empty nullable.
        /// </summary>
        private static object GetProperNullable<T>(object val) where T : struct
        {
            return val != null ? new Nullable<T>((T)val) : default(Nullable<T>);
        }

        private static Type GetInnerTypeOfNullable(PropertyInfo prop)
        {
            return Nullable.GetUnderlyingType(prop.PropertyType);
        }

        static private bool IsPropertyNullable(PropertyInfo prop)
        {
            return IsTypeNullable(prop.PropertyType);
        }

        /// <summary>
        /// True only for closed Nullable&lt;&gt; types such as int?; other generic types like
        /// List&lt;int&gt; return false.
        /// </summary>
        static private bool IsTypeNullable(Type type)
        {
            if (!type.IsGenericType) return false;
            var genericTypeDefinition = type.GetGenericTypeDefinition();
            return genericTypeDefinition == typeof(Nullable<>);
        }
        
        protected delegate object GetArgObjectDelegate(string arg);
    }

    #region Attribute Declarations

    /// <summary>
    /// A boolean switch whose presence alone means true.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FlagArgAttribute : CommandLineArgAttribute
    {
        public FlagArgAttribute()
        {
            // A null or empty value means the switch was given bare, which yields true; otherwise
            // the text must parse as a boolean, so "false" works but "yes" throws.
            ArgObjectDelegate = val =>
                                    {
                                        if (string.IsNullOrEmpty(val))
                                            return true;

                                        bool retVal;
                                        if (!bool.TryParse(val, out retVal))
                                            throw new ArgParserException(string.Format("Could not convert '{0}' to boolean", val));
                                        return retVal;
                                    };

            ExpectedTypes.Add(typeof(bool));
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StringArgAttribute : CommandLineArgAttribute, IArgAttributeHasValues
    {
        /// <summary>
        /// A single string value, optionally limited to a list of allowed values.
        /// </summary>
        public StringArgAttribute()
        {
            ArgObjectDelegate = GetStringArg;
            ExpectedTypes.Add(typeof(string));
        }

        private object GetStringArg(string arg)
        {
            arg = arg ?? string.Empty;

            // Allowed values are matched ordinally ignoring case, so "DEBUG" passes a list
            // containing "debug" and is returned as typed; an empty argument is also checked
            // against the list.
            if (PossibleValues != null && !PossibleValues.ToList().Exists(possibleValue => StringComparer.OrdinalIgnoreCase.Compare(arg, possibleValue) == 0))
                throw new ArgParserException(string.Format("{0} is not one of the specified values for {1}", arg, FullName));

            // An empty value falls back to DefaultValue.
            return arg.Length > 0 ? arg : DefaultValue;
        }

        public string[] PossibleValues { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SecureStringArgAttribute : CommandLineArgAttribute, IArgAttributeHasValues
    {
        /// <summary>
        /// Same validation as StringArgAttribute, but the value is delivered as a SecureString.
        /// </summary>
        public SecureStringArgAttribute()
        {
            ArgObjectDelegate = GetStringArg;
            ExpectedTypes.Add(typeof(System.Security.SecureString));
        }

        private object GetStringArg(string arg)
        {
            arg = arg ?? string.Empty;

            if (PossibleValues != null && !PossibleValues.ToList().Exists(possibleValue => StringComparer.OrdinalIgnoreCase.Compare(arg, possibleValue) == 0))
                throw new ArgParserException(string.Format("{0} is not one of the specified values for {1}", arg, FullName));

            System.Security.SecureString secureString = new System.Security.SecureString();
            // Copies the text one character at a time; an empty argument yields an empty
            // SecureString rather than the default.
            foreach (char c in arg)
            {
                secureString.AppendChar(c);
            }

            return secureString;
        }

        public string[] PossibleValues { get; set; }
    }


    [AttributeUsage(AttributeTargets.Property)]
    public sealed class StringListArgAttribute : CommandLineArgAttribute, IArgAttributeHasValues
    {
        /// <summary>
        /// Static, so every list attribute splits on the same comma.
        /// </summary>
        private static char _delimiter = ',';

        public StringListArgAttribute()
        {
            ArgObjectDelegate = GetStringArg;
            ExpectedTypes.Add(typeof(string[]));
        }

        /// <summary>
        /// Splits the value on commas and trims each part, so "a, b ,c" becomes {"a","b","c"}; an
        /// empty value gives a single empty element.
        /// </summary>
        private object GetStringArg(string arg)
        {
            arg = arg ?? string.Empty;
            string[] parts = arg.Split(_delimiter).Select(s => s.Trim()).ToArray();
            // The whole list must fall within PossibleValues, compared case-insensitively with the
            // invariant culture.
            if (PossibleValues != null && !parts.IsSubsetOf(PossibleValues, StringComparer.InvariantCultureIgnoreCase))
                throw new ArgParserException(string.Format("'{0}' contains 1 or more invalid values for {1}", arg, FullName));

            return parts;
        }

        public string[] PossibleValues { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IntArgAttribute : CommandLineArgAttribute
    {
        public IntArgAttribute()
        {
            // An empty value yields DefaultValue; anything that does not fit in an int, such as
            // "3000000000", throws.
            ArgObjectDelegate = val =>
                                    {
                                        if (string.IsNullOrEmpty(val))
                                            return DefaultValue;

                                        int retVal;
                                        if (!int.TryParse(val, out retVal))
                                            throw new ArgParserException(string.Format("Could not convert '{0}' to int", val));

                                        return retVal;
                                    };

            ExpectedTypes.Add(typeof(int));
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class LongArgAttribute : CommandLineArgAttribute
    {
        public LongArgAttribute()
        {
            // Same as the int converter but with the long range, so "3000000000" is accepted.
            ArgObjectDelegate = val =>
                                    {
                                        if (string.IsNullOrEmpty(val))
                                            return DefaultValue;

                                        long retVal;
                                        if (!long.TryParse(val, out retVal))
                                            throw new ArgParserException(string.Format("Could not convert '{0}' to long", val));

                                        return retVal;
                                    };

            ExpectedTypes.Add(typeof(long));
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FileArgAttribute : CommandLineArgAttribute
    {
        public FileArgAttribute()
        {
            // Defaults to opening an existing file; set OpenForRead to false to create the file
            // instead.
            OpenForRead = true;

            ArgObjectDelegate = GetFileStream;

            ExpectedTypes.Add(typeof(FileStream));
        }

        public bool OpenForRead { get; set; }

        /// <summary>
        /// Returns null for an empty value, otherwise an open FileStream that the caller must
        /// dispose.
        /// </summary>
        private FileStream GetFileStream(string arg)
        {
            if (string.IsNullOrEmpty(arg))
                return null;

            if (OpenForRead)
            {
                if (!File.Exists(arg))
                    throw new ArgParserException("Required File " + arg + " does not exist");

                return File.Open(arg, FileMode.Open, FileAccess.Read);
            }

            // In write mode the file is created, or truncated if it already exists.
            return File.Create(arg);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class FileGroupArgAttribute : CommandLineArgAttribute
    {
        /// <summary>
        /// Expands a list of paths, directories and wildcards into concrete file names.
        /// </summary>
        public FileGroupArgAttribute()
        {
            ExpectedTypes.Add(typeof(string[]));

            //Split on the call delegate
            ArgObjectDelegate = GetFileGroup;
        }

        /// <summary>
        /// Example: "logs,src\*.cs" gives every file under logs recursively plus the *.cs files
        /// directly in src; results are appended in spec order without removing duplicates.
        /// </summary>
        private string[] GetFileGroup(string arg)
        {
            if (string.IsNullOrEmpty(arg))
                return new string[0];

            var fileArray = new List<string>();
            // Both ';' and ',' separate specs, so file names containing either cannot be given.
            string[] fileSpecs = arg.Split(new[] {';', ','});

            foreach (var fileSpec in fileSpecs)
            {
                if (System.IO.Directory.Exists(fileSpec))
                {
                    // The value specified on the command line is a directory. Add all files found in the directory.
                    fileArray.AddRange(GetFilesRecursive(fileSpec));
                }
                else
                {
                    // Otherwise, try to parse the file spec...
                    string dirName = GetDirectoryFromPath(fileSpec);
                    string fileName = Path.GetFileName(fileSpec);

                    string[] files;
                    try
                    {
                        // The file-name part acts as the search pattern and only the named
                        // directory is searched, not its subdirectories.
                        files = System.IO.Directory.GetFiles(dirName, fileName);
                    }
                    catch (Exception ex)
                    {
                        // Directory errors are rewrapped with the offending directory in the
                        // message and the original as inner exception.
                        throw new InvalidArgException(ex, "Invalid directory '{0}': {1}", dirName, ex.Message);
                    }

                    fileArray.AddRange(files);
                }
            }

            return fileArray.ToArray();
        }

        /// <summary>
        /// A bare pattern such as "*.txt" has no directory part, so it is searched in the current
        /// directory.
        /// </summary>
        private static string GetDirectoryFromPath(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(dir))
                return ".";

            return dir;
        }

        /// <summary>
        /// Lists every file under the directory, including all subdirectories.
        /// </summary>
        private IEnumerable<string> GetFilesRecursive(string directory)
        {
            try
            {
                return System.IO.Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                throw new InvalidArgException(ex, "Invalid directory '{0}': {1}", directory, ex.Message);
            }
        }
    }

    //The RecursiveFileGroup does not operate under the same rules as the FileGroup. It allows spaces in the directory, but not the file
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RecursiveFileGroupArgAttribute : CommandLineArgAttribute
    {
        /// <summary>
        /// Takes one "directory\pattern" value and searches the directory tree for the pattern.
        /// </summary>
        public RecursiveFileGroupArgAttribute()
        {
            ExpectedTypes.Add(typeof(string[]));

            //Split on the call delegate
            ArgObjectDelegate = GetFileGroup;
        }

        /// <summary>
        /// Example: "src\my dir\*.cs" searches "src\my dir" and all its subdirectories for *.cs;
        /// "*.cs" alone searches from ".". Directory errors propagate unwrapped.
        /// </summary>
        private string[] GetFileGroup(string arg)
        {
            if (string.IsNullOrEmpty(arg))
                return new string[0];

            // Only backslash separates the pattern from the directory, and the value is not split
            // into several specs.
            var pathParts = arg.Split(new char[] { '\\' });
            string baseDirectory = ".";
            string wildCard = pathParts[pathParts.Length - 1];

            if (pathParts.Length > 1)
            {
                baseDirectory = string.Join("\\", pathParts, 0, pathParts.Length - 1);
            }

            return Directory.GetFiles(baseDirectory, wildCard, SearchOption.AllDirectories);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IPEndPointArgAttribute : CommandLineArgAttribute
    {
        /// <summary>
        /// Parses "address:port" into an IPEndPoint.
        /// </summary>
        public IPEndPointArgAttribute()
        {
            ArgObjectDelegate = ParseIPEndPoint;

            ExpectedTypes.Add(typeof(System.Net.IPEndPoint));
        }

        private System.Net.IPEndPoint ParseIPEndPoint(string address)
        {
            if (string.IsNullOrEmpty(address))
                return null;

            // Exactly one colon is required, so IPv6 addresses, which contain colons, are
            // rejected.
            var parts = address.Split(':');
            if (parts.Length != 2)
                throw new ArgParserException(string.Format("IPEndPoint '{0}' not properly formatted: it should be in the format <IP address>:<port number>", address));

            System.Net.IPAddress ipAddress;
            if (!System.Net.IPAddress.TryParse(parts[0], out ipAddress))
                throw new ArgParserException(string.Format("IPEndPoint '{0}' not properly formatted: '{1}' is not a valid IP address", address, parts[0]));

            int port;
            if (!int.TryParse(parts[1], out port)
                || port < System.Net.IPEndPoint.MinPort
                || port > System.Net.IPEndPoint.MaxPort)
                throw new ArgParserException(string.Format("IPEndPoint '{0}' not properly formatted: '{1}' is not a valid port number", address, parts[1]));

            return new System.Net.IPEndPoint(ipAddress, port);
        }
    }

    #endregion Attribute Declarations
}
