/*
 * Exercises the standardization library at three levels: a whole record goes through
 * OutputFieldGenerator, single fields go through the per-name chains that StandardizerFactory
 * builds, and the street, phone and edit-distance helpers are called directly. Outputs are
 * compared as text built by Show, so any change in field order, names or rendering fails a test.
 * The shared garbage configuration feeds both the record test and the per-field rows. The bounded
 * edit distance is checked against the unbounded one on seeded random word pairs.
 */
using System;
using System.Linq;
using Spicy;
using Spicy.Primitives;
using Spicy.Standardization;
using Spicy.Standardization.Configuration;
using Xunit;

namespace Tests
{
    public class SpicyStandardizationTests
    {
        /// <summary>
        /// Built fresh on each call, so no test can alter another's configuration. The identifier
        /// types are the same strings the tests use as field names. MedicaidID and DOB list garbage
        /// patterns, while Gender lists valid patterns instead.
        /// </summary>
        private static GarbageValueConfiguration GarbageConfig()
        {
            return new GarbageValueConfiguration
            {
                IdentifierGarbageCollections = new[]
                {
                    new IdentifierGarbageConfiguration { IdentifierType = "MedicaidID", GarbageValues = new[] { "^0+$" } },
                    new IdentifierGarbageConfiguration { IdentifierType = "DOB", GarbageValues = new[] { "^1900-01-01$" } },
                    new IdentifierGarbageConfiguration { IdentifierType = "Gender", ValidValues = new[] { "^[mf]$", "^.$" } },
                }
            };
        }

        /// <summary>
        /// Renders each field as Name=value and joins them with semicolons in output order, e.g.
        /// "ZipCode=12345;ZipCodeExtension=6789". An empty array gives the empty string, which the
        /// rows use to mean the field was dropped.
        /// </summary>
        private static string Show(Field[] fields)
        {
            return string.Join(";", fields.Select(f => f.Name + "=" + f.ToString()));
        }

        [Fact]
        public void GeneratesStandardizedFieldsForAWholeRecord()
        {
            // Two DOB fields are given, and only this one is expected back, because 1900-01-01
            // matches the DOB garbage pattern.
            var dob = new DateTime(1980, 2, 3);
            var input = new[]
            {
                new Field("FirstName", "Mary-Ann"),
                new Field("LastName", "O'Neil, Jr."),
                new Field("MiddleName", "Unknown"),
                new Field("DOB", dob),
                new Field("DOB", new DateTime(1900, 1, 1)),
                new Field("SSN", "123-45-6789"),
                new Field("PhoneNumber", "(555) 123-4567"),
                new Field("PostalCode", "12345-6789"),
                new Field("MRN", "A-100"),
                new Field("MedicaidID", "0000-00"),
                new Field("Gender", "F"),
            };

            var output = new OutputFieldGenerator(GarbageConfig()).GenerateOutputFields(input);

            // MiddleName "Unknown", the 1900 DOB and the all-zero MedicaidID have no counterpart
            // here. PostalCode is expected to split into ZipCode and ZipCodeExtension, and SSN is
            // expected to add LastFourSSN.
            var expected = new[]
            {
                new Field("FirstName", "mary ann"),
                new Field("LastName", "oneil  jr"),
                new Field("DOB", dob),
                new Field("SSN", "123456789"),
                new Field("LastFourSSN", "6789"),
                new Field("PhoneNumber", "5551234567"),
                new Field("ZipCode", "12345"),
                new Field("ZipCodeExtension", "6789"),
                new Field("MRN", "A-100"),
                new Field("Gender", "f"),
            };
            // Except only finds expected fields missing from output, ignoring order; the length
            // check is what catches output with more fields than expected.
            Assert.Equal(expected.Length, output.Length);
            Assert.Empty(expected.Except(output));
        }

        /// <summary>
        /// Each row gives a field name, its raw value and the Show text expected from that name's
        /// chain. For example, SSN "12345" is expected padded to nine digits as 000012345 with
        /// LastFourSSN 2345. MRN comes back untouched, spaces and case included.
        /// </summary>
        [Theory]
        [InlineData("LastFourSSN", "ssn 789", "LastFourSSN=0789")]
        [InlineData("SSN", "12345", "SSN=000012345;LastFourSSN=2345")]
        [InlineData("MedicaidID", "ab-12", "MedicaidID=12")]
        [InlineData("MedicaidID", "000", "")]
        [InlineData("PhoneNumber", "555-12", "")]
        [InlineData("PostalCode", "zip 12345", "ZipCode=12345")]
        [InlineData("PostalCode", "n/a", "PostalCode=n/a")]
        [InlineData("MRN", " Mr-1 ", "MRN= Mr-1 ")]
        [InlineData("Gender", "F.", "Gender=f")]
        [InlineData("Gender", "x", "")]
        [InlineData("Gender", "mf", "")]
        [InlineData("City", "\"\"", "")]
        [InlineData("City", "Empty Town", "")]
        [InlineData("DOB", "1980-02-03", "")]
        [InlineData("Street", "unknown road", "")]
        [InlineData("Street", "123 Main St", "StreetNumber=123;StreetName=MAIN;StreetType=ST")]
        public void EachFieldNameGetsItsOwnChain(string name, string value, string expected)
        {
            // Built on the shared garbage configuration, so the Gender and MedicaidID rows see its
            // patterns.
            var standardizer = new StandardizerFactory(GarbageConfig()).Create(name);

            Assert.Equal(expected, Show(standardizer.Standardize(new Field(name, value))));
        }

        /// <summary>
        /// Tokens are expected upper-cased. A multi-word name such as "MAIN ELM" yields each word
        /// plus their concatenation MAINELM, and "PO Box" yields the same kind of joined PO token.
        /// </summary>
        [Theory]
        [InlineData("PO Box 45", "PO=PO;PO=BOX;PO=POBOX;POBoxNumber=45")]
        [InlineData("456 N Elm Ave Apt 2B", "StreetNumber=456;Ordinal=N;StreetName=ELM;StreetType=AVE;UnitType=APT;UnitNumber=2B")]
        [InlineData("123 MAIN ELM AVENUE", "StreetNumber=123;StreetName=MAIN;StreetName=ELM;StreetName=MAINELM;StreetType=AVENUE")]
        [InlineData("8170 50th Street", "StreetNumber=8170;StreetName=50TH;StreetType=STREET")]
        [InlineData("Hwy 61", "HighwayPrefix=HWY;HighwayNumber=61")]
        [InlineData("123 south main street suite 200", "StreetNumber=123;Ordinal=SOUTH;StreetName=MAIN;StreetType=STREET;UnitType=SUITE;UnitNumber=200")]
        [InlineData("xyz!!", "")]
        public void ParsesStreetShapesIntoTypedTokens(string street, string expected)
        {
            var standardizer = new MultipleFieldCombiningStreetStandardizerWrapper();

            Assert.Equal(expected, Show(standardizer.Standardize(new Field("Street", street))));
        }

        [Fact]
        public void StreetStandardizerPassesOtherFieldsAndDropsNulls()
        {
            // Only a field named Street is parsed. Another name is expected back unchanged, and a
            // null Street value is expected to yield no fields at all.
            var standardizer = new StreetStandardizer();

            Assert.Equal("City=Springfield", Show(standardizer.Standardize(new Field("City", "Springfield"))));
            Assert.Empty(standardizer.Standardize(new Field("Street", null)));
        }

        /// <summary>
        /// "555-call" maps letters to keypad digits (call to 2255). With only seven digits it has
        /// no area code, and "12" is too short to yield anything.
        /// </summary>
        [Theory]
        [InlineData("555-123-4567 ext. 1234", "AreaCode=555;Exchange=123;SubscriberNumber=4567;Extension=1234")]
        [InlineData("555-123-4567 x1234", "AreaCode=555;Exchange=123;SubscriberNumber=4567;Extension=1234")]
        [InlineData("555-call", "Exchange=555;SubscriberNumber=2255")]
        [InlineData("+44 0 555 123 4567", "CountryCode=44;AreaCodePrefix=0;AreaCode=555;Exchange=123;SubscriberNumber=4567")]
        [InlineData("12", "")]
        public void PhoneNumberStandardizerSplitsNumbers(string phone, string expected)
        {
            Assert.Equal(expected, Show(new PhoneNumberStandardizer().Standardize(new Field("PhoneNumber", phone))));
        }

        /// <summary>
        /// Letters compare without case, so "Post" to "pot" costs one deletion and "same" equals
        /// "SAME". An empty string against "abc" costs its full length, 3.
        /// </summary>
        [Theory]
        [InlineData("kitten", "sitting", 3)]
        [InlineData("Post", "pot", 1)]
        [InlineData("", "abc", 3)]
        [InlineData("same", "SAME", 0)]
        public void EditDistanceIsCaseInsensitiveLevenshtein(string one, string two, int expected)
        {
            Assert.Equal(expected, new EditDistanceCalculator().GetEditDistance(one, two));
        }

        [Fact]
        public void BoundedEditDistanceAgreesWithTheFullOneUpToTheMaximum()
        {
            // The final assertion shows that with 12 here a 13-character input throws
            // ArgumentException. Mutate truncates to 12 so the random inputs stay within that.
            var calculator = new EditDistanceCalculator(12);
            // The fixed seed 7 makes the 3000 cases repeat exactly, so the words in a failure
            // message can be reproduced.
            var random = new Random(7);
            for (var n = 0; n < 3000; n++)
            {
                var one = RandomWord(random);
                // About a third of the second words are edits of the first, so both near pairs and
                // unrelated pairs are checked against the bound.
                var two = random.Next(3) == 0 ? Mutate(one, random) : RandomWord(random);
                var full = calculator.GetEditDistance(one, two);
                var maxDistance = random.Next(0, 7);

                var bounded = calculator.GetEditDistance(one, two, maxDistance);

                // The bounded call must equal the full distance when that is within maxDistance.
                // Otherwise it only has to exceed maxDistance: with a full distance of 5 and a
                // maximum of 3, any result of 4 or more passes.
                Assert.True(full <= maxDistance ? bounded == full : bounded > maxDistance,
                    string.Format("'{0}' '{1}' max {2}", one, two, maxDistance));
            }

            Assert.Throws<ArgumentException>(() => calculator.GetEditDistance("thirteen char", "x", 3));
        }

        /// <summary>
        /// Builds words of 0 to 10 characters drawn from lower- and upper-case letters, so the
        /// case-insensitive comparison is exercised on every pair.
        /// </summary>
        private static string RandomWord(Random random)
        {
            var chars = new char[random.Next(0, 11)];
            for (var i = 0; i < chars.Length; i++)
                chars[i] = "abcAB"[random.Next(5)];
            return new string(chars);
        }

        /// <summary>
        /// Applies 0 to 3 edits: insert 'c', delete, or overwrite with 'b'. Position Count is valid
        /// only for insertion, hence the guards. The result is cut to 12 characters because
        /// insertions can push a 10-letter word past the calculator's limit.
        /// </summary>
        private static string Mutate(string word, Random random)
        {
            var chars = word.ToList();
            for (var k = random.Next(0, 4); k > 0; k--)
            {
                var at = random.Next(chars.Count + 1);
                switch (random.Next(3))
                {
                    case 0: chars.Insert(at, 'c'); break;
                    case 1: if (at < chars.Count) chars.RemoveAt(at); break;
                    default: if (at < chars.Count) chars[at] = 'b'; break;
                }
            }
            return new string(chars.Take(12).ToArray());
        }
    }
}
