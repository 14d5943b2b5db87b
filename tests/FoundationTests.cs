/*
 * Tests the command-line parser, the reflection wrappers, the XML serializers and the SQL-style
 * comparison extensions. The option classes describe arguments with attributes on properties.
 * ConsoleApplication.Execute turns the arguments into a new T, calls main with it, and returns
 * main's exit code, or -1 after writing an error and/or usage to Console.Out. Run captures that
 * output so the tests can check it. The later tests build small records and check what
 * TypeWrapper, the serializers and the comparison helpers return for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using IxlaNo;
using IxlaNo.ArgParser;
using IxlaNo.GeneratedCodeHelpers;
using IxlaNo.Reflection;
using IxlaNo.Xml;
using Xunit;

namespace Tests
{
    /// <summary>
    /// This description is printed in the help output as "Description: Copies records".
    /// </summary>
    [ProgramDescription("Copies records")]
    public class CopyOptions
    {
        /// <summary>
        /// A required argument: if it is missing, parsing fails with "Number argument required".
        /// </summary>
        [IntArg(Abbreviation = "n", FullName = "Number", IsRequired = true, HelpString = "how many")]
        public int Number { get; set; }

        /// <summary>
        /// Values are checked against PossibleValues ignoring case, so "FAST" is accepted and
        /// stored exactly as typed. When Mode is absent, it is set to "slow".
        /// </summary>
        [StringArg(Abbreviation = "m", FullName = "Mode", PossibleValues = new[] { "fast", "slow" }, DefaultValue = "slow")]
        public string Mode { get; set; }

        [StringArg(Abbreviation = "l", FullName = "Label", DefaultValue = "none")]
        public string Label { get; set; }

        [FlagArg(Abbreviation = "v", FullName = "Verbose")]
        public bool Verbose { get; set; }

        /// <summary>
        /// A multi-valued argument: later tokens such as "a" and "B" are collected, and
        /// comma-separated tokens are split and each part is checked.
        /// </summary>
        [StringListArg(Abbreviation = "t", FullName = "Tags", PossibleValues = new[] { "a", "b", "c" })]
        public string[] Tags { get; set; }

        /// <summary>
        /// A nullable long that stays null when the argument is absent. Its test value is above the
        /// int range.
        /// </summary>
        [LongArg(Abbreviation = "s", FullName = "Size")]
        public long? Size { get; set; }

        [IPEndPointArg(Abbreviation = "e", FullName = "Endpoint")]
        public IPEndPoint Endpoint { get; set; }
    }

    /// <summary>
    /// Both properties use the abbreviation "n". The class is rejected before any argument is read.
    /// </summary>
    public class DuplicateAbbreviationOptions
    {
        [IntArg(Abbreviation = "n", FullName = "Number")]
        public int Number { get; set; }

        [FlagArg(Abbreviation = "n", FullName = "Nothing")]
        public bool Nothing { get; set; }
    }

    /// <summary>
    /// IntArg on a string property is reported as an unexpected type.
    /// </summary>
    public class WrongTypeOptions
    {
        [IntArg(Abbreviation = "n")]
        public string Number { get; set; }
    }

    public class ArgParserTests
    {
        /// <summary>
        /// Console.Out is swapped for a StringWriter. It is restored in finally, and the captured
        /// text is copied out there too, so output is kept even if Execute throws.
        /// </summary>
        private static int Run<T>(string[] args, Func<T, int> main, out string output) where T : new()
        {
            var original = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return ConsoleApplication.Execute(args, main);
            }
            finally
            {
                Console.SetOut(original);
                output = writer.ToString();
            }
        }

        [Fact]
        public void ExecuteParsesEveryArgumentKindAndReturnsMainsExitCode()
        {
            CopyOptions seen = null;
            string output;
            // The arguments mix the three accepted prefixes "-", "--" and "/", refer to Mode by
            // its full name, and give two tag values after one switch. They end with "-l" followed
            // by no value.
            var code = Run<CopyOptions>(new[] { "-n", "5", "--Mode", "FAST", "/v", "-t", "a", "B", "-s", "9000000000", "-e", "127.0.0.1:8080", "-l" },
                o => { seen = o; return 7; }, out output);

            Assert.Equal(7, code);
            Assert.Equal(5, seen.Number);
            Assert.Equal("FAST", seen.Mode);
            Assert.True(seen.Verbose);
            Assert.Equal(new[] { "a", "B" }, seen.Tags);
            Assert.Equal(9000000000L, seen.Size);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 8080), seen.Endpoint);
            // A switch given without a value keeps its default.
            Assert.Equal("none", seen.Label);
            // A successful run writes nothing to the console.
            Assert.Equal("", output);
        }

        [Fact]
        public void AbsentOptionalArgumentsTakeTheirDefaults()
        {
            // GetArgObject parses without the console wrapper. Here the long form "--Number" is
            // used.
            var options = new ArgParser<CopyOptions>().GetArgObject(new[] { "--Number", "1" });

            Assert.Equal("slow", options.Mode);
            Assert.False(options.Verbose);
            Assert.Null(options.Size);
            Assert.Null(options.Tags);
        }

        /// <summary>
        /// Each row gives a bad command line and the start of its expected error. "-n 1 --Number 2"
        /// counts as the same argument given twice. "a,d" fails because "d" is not allowed. A flag
        /// followed by a word tries to read that word as a boolean.
        /// </summary>
        [Theory]
        [InlineData(new[] { "-m", "fast" }, "Number argument required")]
        [InlineData(new[] { "-n", "1", "-x" }, "Argument 'x' is not known")]
        [InlineData(new[] { "-n", "1", "-v", "-v" }, "Duplicate argument 'v'")]
        [InlineData(new[] { "-n", "1", "--Number", "2" }, "Cannot contain both 'n' and 'Number'")]
        [InlineData(new[] { "-n", "one" }, "Could not convert 'one' to int")]
        [InlineData(new[] { "-n", "1", "-m", "medium" }, "medium is not one of the specified values for Mode")]
        [InlineData(new[] { "-n", "1", "-t", "a,d" }, "'a,d' contains 1 or more invalid values for Tags")]
        [InlineData(new[] { "-n", "1", "-e", "127.0.0.1" }, "IPEndPoint '127.0.0.1' not properly formatted")]
        [InlineData(new[] { "-n", "1", "-v", "maybe" }, "Could not convert 'maybe' to boolean")]
        public void BadCommandLinesPrintTheErrorWithUsageAndExitWithMinusOne(string[] args, string error)
        {
            var called = false;
            string output;
            var code = Run<CopyOptions>(args, o => { called = true; return 0; }, out output);

            // main is never called when parsing fails, and the exit code is -1.
            Assert.Equal(-1, code);
            Assert.False(called);
            Assert.StartsWith("Error: " + error, output);
            Assert.Contains("Arguments:", output);
        }

        [Fact]
        public void HelpPrintsUsageWithoutAnError()
        {
            string output;
            // "--help" wins over the invalid "-n oops": usage is printed with no error, and the
            // exit code is still -1.
            var code = Run<CopyOptions>(new[] { "-n", "oops", "--help" }, o => 0, out output);

            Assert.Equal(-1, code);
            Assert.DoesNotContain("Error:", output);
            Assert.Contains("Description: Copies records", output);
            // Each usage line shows a tab, the abbreviation, the full name in parentheses, a
            // lower-cased name placeholder, and the help string, followed by the default and the
            // allowed values where they exist.
            Assert.Contains("\t-n (--Number) <number>: how many", output);
            Assert.Contains("\t-m (--Mode) <mode>:  (Default: \"slow\")", output);
            Assert.Contains("\t\tPossible Values: ( fast, slow )", output);
            Assert.Contains("\t\tMulti-valued: ( a, b, c )", output);
            Assert.Contains("\t-v (--Verbose): ", output);
        }

        [Fact]
        public void MalformedOptionClassesAndThrowingMainsExitWithMinusOne()
        {
            string output;
            // Errors in the option class itself are printed on their own, without "Error:" and
            // usage.
            Assert.Equal(-1, Run<DuplicateAbbreviationOptions>(new string[0], o => 0, out output));
            Assert.Equal("Abbreviation n registered more than once", output.Trim());

            Assert.Equal(-1, Run<WrongTypeOptions>(new string[0], o => 0, out output));
            Assert.Equal("Unexpected type in property Number with attribute IntArgAttribute", output.Trim());

            // An InvalidArgException thrown by main is formatted with its arguments and printed
            // alone.
            Assert.Equal(-1, Run<CopyOptions>(new[] { "-n", "1" }, o => { throw new InvalidArgException("bad {0}", "input"); }, out output));
            Assert.Equal("bad input", output.Trim());

            // Any other exception from main is printed whole, starting with its type name.
            Assert.Equal(-1, Run<CopyOptions>(new[] { "-n", "1" }, o => { throw new IOException("disk"); }, out output));
            Assert.StartsWith("System.IO.IOException: disk", output);
        }
    }

    public class MarkerAttribute : Attribute
    {
    }

    public class BaseRecord
    {
        [Marker] public string Inherited { get; set; }
        public string Plain { get; set; }
    }

    public class DerivedRecord : BaseRecord, IEquatable<DerivedRecord>
    {
        [Marker] public int Own { get; set; }
        public DayOfWeek? Day { get; set; }

        public bool Equals(DerivedRecord other)
        {
            return other != null && other.Own == Own;
        }
    }

    /// <summary>
    /// The underlying type is byte, so the enum helper below must return a byte and not an int.
    /// </summary>
    public enum Shade : byte
    {
        Light = 3,
    }

    public class Parcel
    {
        public string Name { get; set; }
        public List<int> Weights { get; set; }
    }

    public class ReflectionAndXmlTests
    {
        [Fact]
        public void TypeWrapperFindsAttributedPropertiesUpTheChainAndReadsThem()
        {
            var wrapper = new TypeWrapper(typeof(DerivedRecord));
            var record = new DerivedRecord { Inherited = "base" };

            // The attributed properties come from the derived type first, then from its base:
            // "Own", then "Inherited".
            var marked = wrapper.GetAllAttributedProperties(typeof(MarkerAttribute));
            Assert.Equal(new[] { "Own", "Inherited" }, marked.Select(p => p.Name));
            marked[0].SetValue(record, 42);
            Assert.Equal(42, record.Own);
            Assert.Equal("base", marked[1].GetValue(record));
            Assert.NotNull(marked[1].GetAttribute<MarkerAttribute>());
            Assert.Null(marked[1].GetAttribute<ObsoleteAttribute>());

            // Limiting the search to DerivedRecord leaves out the inherited property. A type
            // outside the inheritance chain throws.
            Assert.Equal(new[] { "Own" }, wrapper.GetAllAttributedProperties(typeof(MarkerAttribute), typeof(DerivedRecord)).Select(p => p.Name));
            Assert.Throws<InvalidOperationException>(() => wrapper.GetAllAttributedProperties(typeof(MarkerAttribute), typeof(string)));
            // The inheritance chain starts at the type itself and ends at object.
            Assert.Equal(new[] { typeof(DerivedRecord), typeof(BaseRecord), typeof(object) }, wrapper.GetInheritanceChain().Select(t => t.Type));

            // Day is a DayOfWeek?. IsEnum is true for the nullable form, and GetInnerType unwraps
            // it to DayOfWeek.
            var day = wrapper.GetProperties().Single(p => p.Name == "Day").PropertyType;
            Assert.True(day.IsNullableType());
            Assert.True(day.IsEnum());
            Assert.Equal(typeof(DayOfWeek), day.GetInnerType());

            // An open generic interface matches any closed form. A closed form only matches when
            // its type argument is the same.
            Assert.True(wrapper.ImplementsInterface(typeof(IEquatable<>)));
            Assert.True(wrapper.ImplementsInterface(typeof(IEquatable<DerivedRecord>)));
            Assert.False(wrapper.ImplementsInterface(typeof(IEquatable<BaseRecord>)));
            Assert.True(wrapper.IsDerivedFrom(new TypeWrapper(typeof(BaseRecord))));
            Assert.True(new TypeWrapper(typeof(List<int>)).IsInstantiationOf(typeof(List<>)));
            // == compares the wrapped types, not the wrapper objects.
            Assert.True(new TypeWrapper(typeof(int)) == new TypeWrapper(typeof(int)));

            Assert.Equal((byte)3, EnumHelper.GetUnderlyingObjectOfEnum(Shade.Light));
            var file = typeof(DerivedRecord).GetLocalAssemblyFile();
            Assert.True(file.Exists && file.Name == "Tests.dll");
        }

        [Fact]
        public void ObjectsRoundTripThroughXmlStringsAndDocuments()
        {
            var parcel = new Parcel { Name = "box", Weights = new List<int> { 1, 2 } };

            // The XML string starts with an XML declaration, and its root element is named after
            // the class.
            var xml = StringSerializer.ObjectToXml(parcel);
            Assert.StartsWith("<?xml", xml);
            Assert.Contains("<Parcel>", xml);
            Assert.Equal(new[] { 1, 2 }, StringSerializer.XmlToObject<Parcel>(xml).Weights);

            // XmlObject converts implicitly to and from the wrapped type. Setting Xml on a wrapper
            // made from null fills it from the text of the other wrapper.
            XmlObject<Parcel> wrapped = parcel;
            XmlObject<Parcel> copy = (Parcel)null;
            copy.Xml = wrapped.Xml;
            Parcel unwrapped = copy;
            Assert.Equal("box", unwrapped.Name);

            var document = XmlDocumentSerializer.ObjectToXml(parcel);
            Assert.Equal("Parcel", document.DocumentElement.Name);
            Assert.Equal("box", XmlDocumentSerializer.XmlToObject<Parcel>(document).Name);
            // null goes in and null comes out, in both directions.
            Assert.Null(XmlDocumentSerializer.ObjectToXml(null));
            Assert.Null(XmlDocumentSerializer.XmlToObject<Parcel>(null));

            var wrong = new XmlDocument();
            wrong.LoadXml("<Parcel><Weights><int>heavy</int></Weights></Parcel>");
            // "heavy" cannot be read as an int, and the serializer error comes back as an
            // ArgumentException whose message starts with "Invalid Parcel XML: ".
            var error = Assert.Throws<ArgumentException>(() => XmlDocumentSerializer.XmlToObject<Parcel>(wrong));
            Assert.StartsWith("Invalid Parcel XML: ", error.Message);
        }

        /// <summary>
        /// Case is ignored, and null, "" and whitespace all count as equal. "a" against null is not
        /// equal.
        /// </summary>
        [Theory]
        [InlineData("Abc", "aBC", true)]
        [InlineData(null, " ", true)]
        [InlineData("", null, true)]
        [InlineData("a", null, false)]
        [InlineData("a", "b", false)]
        public void StringsCompareIgnoringCaseWithBlankAsEmpty(string a, string b, bool equal)
        {
            Assert.Equal(equal, StringCompare.EqualTreatingNullOrWhiteSpaceAsEmpty(a, b));
        }

        [Fact]
        public void SqlComparisonsFollowSqlServerRules()
        {
            // String equality ignores case, the hash codes agree with it, and "a" sorts before
            // "B".
            Assert.True("Smith".SqlEquals("SMITH"));
            Assert.Equal("Smith".GetSqlHashCode(), "SMITH".GetSqlHashCode());
            Assert.True("a".SqlCompareTo("B") < 0);

            // datetime keeps 1/300 s, so a millisecond apart is the same value.
            var noon = new DateTime(2020, 5, 1, 12, 0, 0);
            // For example, 12:00:00.000 and 12:00:00.001 both round to the same SQL datetime
            // value, so they compare equal and hash alike.
            Assert.True(noon.SqlEquals(noon.AddMilliseconds(1)));
            Assert.Equal(0, noon.SqlCompareTo(noon.AddMilliseconds(1)));
            Assert.Equal(noon.GetSqlHashCode(), noon.AddMilliseconds(1).GetSqlHashCode());
            // A null DateTime? sorts before any value, and two nulls are equal.
            Assert.True(((DateTime?)null).SqlCompareTo(noon) < 0);
            Assert.True(((DateTime?)noon).SqlCompareTo((DateTime?)noon.AddDays(1)) < 0);
            Assert.True(((DateTime?)null).SqlEquals(null));

            // Dates before 1753 lie outside datetime: compared and hashed as they are, not thrown on.
            var early = new DateTime(1700, 1, 1);
            Assert.False(early.SqlEquals(noon));
            Assert.True(early.SqlCompareTo(noon) < 0);
            // A date outside the datetime range hashes like its plain DateTime.GetHashCode, in
            // both the nullable and the non-nullable overloads.
            Assert.Equal(early.GetHashCode(), early.GetSqlHashCode());
            Assert.Equal(early.GetHashCode(), ((DateTime?)early).GetSqlHashCode());

            var offset = new DateTimeOffset(noon, TimeSpan.Zero);
            // For DateTimeOffset, 4000 ticks (0.4 ms) apart are equal and 6000 ticks (0.6 ms)
            // apart are not, so the tolerance lies between those two.
            Assert.True(offset.SqlEquals(offset.AddTicks(4000)));
            Assert.False(offset.SqlEquals(offset.AddTicks(6000)));
            Assert.Equal(offset.GetSqlHashCode(), ((DateTimeOffset?)offset.AddTicks(4000)).GetSqlHashCode());
        }

        [Fact]
        public void BinaryComparesAndHashesByContent()
        {
            byte[] one = { 1, 2, 3 }, two = { 1, 2, 3 };
            // Byte arrays are compared by their contents, and arrays of different lengths are not
            // equal.
            Assert.True(one.SqlEquals(two));
            Assert.False(one.SqlEquals(new byte[] { 1, 2 }));
            Assert.Equal(one.GetSqlHashCode(), two.GetSqlHashCode());
            // The generic overload must give the same hashes as the byte-array overload.
            Assert.Equal(one.GetSqlHashCode<byte[]>(), two.GetSqlHashCode<byte[]>());
        }
    }
}
