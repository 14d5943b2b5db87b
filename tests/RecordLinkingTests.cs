/*
 * These tests cover the record-linking library from phonetic name codes through to blinded
 * records: the permutator factory turns a field value into scored text variants, the hash factory
 * builds a chain of hash steps from XML configuration, and the blinded record builder combines
 * both to turn plain fields into hashed identifiers that carry their variants. The
 * KeyWrapCertificate fixture runs openssl to create a throwaway RSA certificate in a temp folder.
 * HashFactoryTests gets that fixture through IClassFixture and splices its PFX path and thumbprint
 * into the XML step configurations it deserializes. Expected similarities are written as the
 * arithmetic they should come from.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using IxlaNo.Configuration;
using IxlaNo.Encryption;
using Spicy.Primitives;
using Spicy.RecordLinking;
using Spicy.RecordLinking.Configuration;
using Xunit;

namespace Tests
{
    public class PhoneticEncodingTests
    {
        // Short names end in the two-letter endings of step 2B; once a rule leaves one letter the
        // modified NYSIIS stops (it used to return "NT" unencoded), and a leading vowel comes back.
        [Theory]
        [InlineData("Smith", "S530", "SNATH", "SNATH")]
        [InlineData("Smyth", "S530", "SNATH", "SNATH")]
        [InlineData("MacDonald", "M235", "MCDANALD", "MCDANALD")]
        [InlineData("Knight", "K523", "NAGT", "NAGT")]
        [InlineData("Pfister", "P236", "FASTAR", "FASTAR")]
        [InlineData("Evans", "E152", "EVAN", "EVAN")]
        [InlineData("O'Brien", "O165", "OBRAN", "O'BRAN")]
        [InlineData("Bernie", "B650", "BARNY", "BARNY")]
        [InlineData("YE", "Y000", "Y", "Y")]
        [InlineData("EE", "E000", "EY", "Y")]
        [InlineData("IE", "I000", "IY", "Y")]
        [InlineData("NT", "N300", "D", "D")]
        [InlineData("ND", "N300", "D", "D")]
        public void EncodesNamesPhonetically(string name, string soundex, string modifiedNysiis, string nysiis)
        {
            // Four encoders see the same name; the static GetNYSIIS and MilaRelModifiedNYSIIS are
            // held to the same column, while plain NYSIIS has its own, so "EE" must give "EY" from
            // the first two but "Y" from the last.
            Assert.Equal(soundex, PhoneticEncoder.GetSoundex(name));
            Assert.Equal(modifiedNysiis, PhoneticEncoder.GetNYSIIS(name));
            Assert.Equal(modifiedNysiis, new MilaRelModifiedNYSIIS().Encode(name));
            Assert.Equal(nysiis, new NYSIIS().Encode(name));
        }
    }

    public class PermutatorTests
    {
        /// <summary>
        /// One factory serves every test here; Create takes the field name and a flag that every
        /// call in this class passes as false.
        /// </summary>
        private static readonly PermutatorFactory _factory = new PermutatorFactory();

        /// <summary>
        /// Single throws when the text is missing or appears twice among the variants, so each
        /// lookup also checks that the variant is unique.
        /// </summary>
        private static decimal Similarity(string field, object value, string text)
        {
            return _factory.Create(field, false).Permute(value).Single(p => p.Text == text).Similarity;
        }

        [Fact]
        public void FirstNamesGetNicknamesTypingSlipsAndTheirSound()
        {
            var variants = _factory.Create("FirstName", false).Permute("BOB");

            // The nickname look-up ignores case and never offers the name itself.
            Assert.Equal(new[] { "robert", "bobby", "rob", "robbie", "bert" }, variants.Where(p => p.Similarity == 0.7M).Select(p => p.Text));
            Assert.Equal(1.0M, variants.First(p => p.Text == "BOB").Similarity);
            Assert.Equal(0.6M, variants.Single(p => p.Text == "BAB").Similarity);
            // One of three letters replaced by the wildcard leaves (3 - 1) / 3 = 2/3, with no
            // extra factor, unlike the number rules below.
            Assert.Equal(2M / 3, variants.Single(p => p.Text == "B*B").Similarity);
            Assert.DoesNotContain(variants, p => p.Text == "bob");
        }

        [Fact]
        public void EachFieldFamilyHasItsOwnVariants()
        {
            // Dates: exact as MM/dd/yyyy, day and month swapped, a digit off in the year.
            var dob = new DateTime(1990, 1, 31);
            Assert.Equal(1.0M, Similarity("DOB", dob, "01/31/1990"));
            Assert.Equal(0.65M, Similarity("DOB", dob, "31/01/1990"));
            Assert.Equal(0.65M, Similarity("DOB", dob, "01/31/1999"));
            // A date this far back gives an empty list, so not even the exact form is offered.
            Assert.Empty(_factory.Create("DOB", false).Permute(new DateTime(1700, 1, 1)));
            // The culture is set on the current thread and restored in finally so other tests on
            // that thread keep theirs; de-DE formats dates with dots, so the slash must come from
            // the permutator itself.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The separator is a slash under every culture.
                Assert.Equal(1.0M, Similarity("DOB", dob, "01/31/1990"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // Numbers: swapped, ignored and off-by-one digits, each scaled down from the text rules.
            Assert.Equal((11 - 2.0M) / 11 * 0.8M, Similarity("SSN", "123-45-6789", "213-45-6789"));
            // One digit wildcarded keeps 10 of 11 characters: 10 / 11 × 0.85 ≈ 0.7727.
            Assert.Equal(10M / 11 * 0.85M, Similarity("SSN", "123-45-6789", "*23-45-6789"));
            // One digit changed by one keeps 10 of 11 characters: 0.7 × 10 / 11 ≈ 0.636.
            Assert.Equal(0.7M * 10 / 11, Similarity("SSN", "123-45-6789", "223-45-6789"));
            // Only the last of four digits differs here, so 0.7 × 3 / 4 = 0.525.
            Assert.Equal(0.7M * 3 / 4, Similarity("PhoneNumber", "5550", "5559"));

            // Street parts: swaps, ignored and removed letters, but no sound-alike.
            var street = _factory.Create("StreetName", false).Permute("MAIN");
            // The order is checked too: the exact text, then the three adjacent swaps left to
            // right, then each of the four positions wildcarded, then each of the four letters
            // removed, for 12 variants.
            Assert.Equal(new[] { "MAIN", "AMIN", "MIAN", "MANI", "*AIN", "M*IN", "MA*N", "MAI*", "AIN", "MIN", "MAN", "MAI" }, street.Select(p => p.Text));

            // Enumerations, unlisted and wrongly cased names match exactly.
            foreach (var field in new[] { "Gender", "MRN", "firstname" })
            {
                // Single shows that only the exact text comes back, so lower-case "firstname" gets
                // none of the nickname or sound variants that "FirstName" gave "BOB" above.
                var exact = _factory.Create(field, false).Permute("Bob").Single();
                Assert.Equal("Bob", exact.Text);
                Assert.Equal(1.0M, exact.Similarity);
            }
        }
    }

    /// <summary>
    /// A key-wrapping certificate in a PFX file, made once per test class with openssl (in the
    /// PBE-SHA1-3DES form that Mono reads).
    /// </summary>
    public class KeyWrapCertificate : IDisposable
    {
        /// <summary>
        /// A new GUID names the folder, so two fixture instances never share files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "hashkeys-" + Guid.NewGuid().ToString("N"));
        public readonly string Pfx;
        public readonly X509Certificate2 Certificate;

        /// <summary>
        /// The first openssl call writes a self-signed 2048-bit RSA certificate and an unencrypted
        /// key as PEM files, and the second packs them into keywrap.pfx. The bare file names
        /// resolve because OpenSsl runs in Folder.
        /// </summary>
        public KeyWrapCertificate()
        {
            Directory.CreateDirectory(Folder);
            Pfx = Path.Combine(Folder, "keywrap.pfx");
            OpenSsl("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=KeyWrap/O=Tests -keyout key.pem -out cert.pem");
            OpenSsl("pkcs12 -export -in cert.pem -inkey key.pem -out keywrap.pfx -passout pass:secret -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            // Loading from the PFX with its password gives a certificate that holds the private
            // key, which the key-unwrapping test later uses through PrivateKey.
            Certificate = new X509Certificate2(Pfx, "secret");
        }

        public void Dispose()
        {
            // The recursive delete removes the PEM files along with the PFX.
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Standard error is read to the end before WaitForExit so the child cannot block on a full
        /// pipe, and its text becomes the assertion message on a nonzero exit code.
        /// </summary>
        private void OpenSsl(string arguments)
        {
            var info = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, error);
            }
        }
    }

    public class HashFactoryTests : IClassFixture<KeyWrapCertificate>
    {
        private const string Message = "123-45-6789";
        private readonly string _pfx;
        private readonly X509Certificate2 _certificate;

        public HashFactoryTests(KeyWrapCertificate keyWrap)
        {
            _pfx = keyWrap.Pfx;
            _certificate = keyWrap.Certificate;
        }

        /// <summary>
        /// Wraps the step fragment in the configuration root, fills the {pfx} and {thumbprint}
        /// placeholders from the fixture, deserializes it and returns its HashSteps.
        /// </summary>
        private HashConfiguration[] Steps(string stepsXml)
        {
            var xml = "<PermutatorFactoryConfiguration><HashSteps>" + stepsXml.Replace("{pfx}", _pfx).Replace("{thumbprint}", _certificate.Thumbprint) + "</HashSteps></PermutatorFactoryConfiguration>";
            using (var reader = new StringReader(xml))
            {
                return ((PermutatorFactoryConfiguration)new XmlSerializer(typeof(PermutatorFactoryConfiguration)).Deserialize(reader)).HashSteps;
            }
        }

        /// <summary>
        /// The certificate settings load the fixture's PFX into a file-backed LocalMachine/My store
        /// and pick the certificate by thumbprint.
        /// </summary>
        private const string CertificateXml =
            "<Certificate StoreLocation='LocalMachine' StoreName='My'>" +
            "<FileCertificateStore><CertificateFiles><CertificateFile File='{pfx}' StoreLocation='LocalMachine' StoreName='My' Password='secret'/></CertificateFiles></FileCertificateStore>" +
            "<Thumbprint>{thumbprint}</Thumbprint></Certificate>";

        [Fact]
        public void AMissingKeyIsGeneratedWrappedByTheCertificateAndThenHashesWithIt()
        {
            // A keyed step with no Key attribute fails, but the error message carries a newly
            // generated wrapped key and its thumbprint, as "Key: …\nThumbprint: …".
            var missing = Assert.Throws<ConfigurationErrorsException>(() =>
                HashFactory.Create(Steps("<Step Type='Sha256' UseKey='true' Iterations='1'><Key>" + CertificateXml + "</Key></Step>")));
            var match = Regex.Match(missing.Message, "Key: (\\S+)\\nThumbprint: (\\S+)");
            Assert.True(match.Success, missing.Message);

            // The key is stored RSA-encrypted; the thumbprint is the SHA-1 of the plain key.
            var plainKey = ((RSACryptoServiceProvider)_certificate.PrivateKey).Decrypt(Convert.FromBase64String(match.Groups[1].Value), false);
            // The false argument selects PKCS#1 v1.5 padding rather than OAEP, and 32 bytes makes
            // a 256-bit key.
            Assert.Equal(32, plainKey.Length);
            Assert.Equal(match.Groups[2].Value, Convert.ToBase64String(SHA1.Create().ComputeHash(plainKey)));

            // Pasted back into the config (the thumbprint indented on its own line), it is used.
            var hash = HashFactory.Create(Steps("<Step Type='Sha256' UseKey='true' Iterations='1'><Key Key='" + match.Groups[1].Value + "'>" + CertificateXml +
                "<Thumbprint>\n      " + match.Groups[2].Value + "\n    </Thumbprint></Key></Step>"));
            // A keyed Sha256 step with one iteration equals HMAC-SHA256 over the UTF-16LE bytes of
            // the message, and the whitespace around the pasted thumbprint is tolerated.
            Assert.Equal(new HMACSHA256(plainKey).ComputeHash(Encoding.Unicode.GetBytes(Message)), hash.GetHash(Message, true));
        }

        [Fact]
        public void KeylessHmacAndPbkdf2StepsHashInTurn()
        {
            var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            // The key's thumbprint is the Base64 SHA-1 of the plain key bytes, the form the
            // generated keys above also use.
            var keyXml = "<Key Key='" + Convert.ToBase64String(key) + "'><Thumbprint>" + Convert.ToBase64String(SHA1.Create().ComputeHash(key)) + "</Thumbprint></Key>";
            var bytes = Encoding.Unicode.GetBytes(Message);

            // Steps run in order, each hashing the previous output: MD5 of the UTF-16LE bytes,
            // then SHA-1 of that digest.
            Assert.Equal(SHA1.Create().ComputeHash(MD5.Create().ComputeHash(bytes)),
                HashFactory.Create(Steps("<Step Type='Md5' Iterations='1'/><Step Type='Sha1' Iterations='1'/>")).GetHash(Message, false));
            Assert.Equal(new HMACSHA256(key).ComputeHash(bytes),
                HashFactory.Create(Steps("<Step Type='Sha256' UseKey='true' Iterations='1'>" + keyXml + "</Step>")).GetHash(Message, false));
            // A keyed Sha1 step with 1000 iterations matches PBKDF2 (Rfc2898DeriveBytes) with the
            // key as the password, the message bytes as the salt, and 20 output bytes.
            Assert.Equal(new Rfc2898DeriveBytes(key, bytes, 1000).GetBytes(20),
                HashFactory.Create(Steps("<Step Type='Sha1' UseKey='true' Iterations='1000'>" + keyXml + "</Step>")).GetHash(Message, false));
            // No steps: text passes as UTF-8.
            Assert.Equal(Encoding.UTF8.GetBytes(Message), HashFactory.Create(new HashConfiguration[0]).GetHash(Message, false));
        }

        /// <summary>
        /// A keyless step is rejected with 0 or 2 iterations, and a keyed step without a Key
        /// element is rejected. A key whose thumbprint does not match fails with
        /// InvalidOperationException rather than a configuration error.
        /// </summary>
        [Theory]
        [InlineData("<Step Type='Sha1' Iterations='0'/>", typeof(ConfigurationErrorsException))]
        [InlineData("<Step Type='Sha1' Iterations='2'/>", typeof(ConfigurationErrorsException))]
        [InlineData("<Step Type='Sha1' UseKey='true' Iterations='1'/>", typeof(ConfigurationErrorsException))]
        [InlineData("<Step Type='Sha1' UseKey='true' Iterations='1'><Key Key='AQID'><Thumbprint>AAAA</Thumbprint></Key></Step>", typeof(InvalidOperationException))]
        public void BadHashStepsAreRejected(string stepXml, Type exceptionType)
        {
            // Record.Exception captures the exception instead of letting it escape, and IsType
            // requires that exact type, not a subclass.
            Assert.IsType(exceptionType, Xunit.Record.Exception(() => HashFactory.Create(Steps(stepXml))));
        }

        [Fact]
        public void CertificatesAreFoundByThumbprintOrElseByName()
        {
            // Only the certificate settings are used here; the rest of the step stays at its
            // defaults.
            var config = Steps("<Step><Key>" + CertificateXml + "</Key></Step>")[0].Key.EncryptingCertificate;
            var factory = new ConfiguredCertificateFactory();
            Assert.Equal(_certificate.Thumbprint, factory.GetCertificate(config).Thumbprint);

            // A thumbprint that matches nothing throws. Once DistinguishedName is set, the lookup
            // falls back to the subject name and finds the certificate again.
            config.Thumbprint = "00";
            Assert.Throws<InvalidOperationException>(() => factory.GetCertificate(config));
            config.DistinguishedName = _certificate.SubjectName.Name;
            Assert.Equal(_certificate.Thumbprint, factory.GetCertificate(config).Thumbprint);

            // The file store puts the certificate under the configured store only.
            config.StoreName = StoreName.Root;
            Assert.Throws<InvalidOperationException>(() => factory.GetCertificate(config));
            // A null store configuration is refused outright.
            Assert.Throws<ArgumentException>(() => factory.GetStore(null));
        }

        [Fact]
        public void GeneratingAgainKeepsAnExistingKeyAndWrapsIt()
        {
            // The plain key is 32 bytes of 7, given unwrapped in the configuration.
            var key = Convert.ToBase64String(Enumerable.Repeat((byte)7, 32).ToArray());
            var config = Steps("<Step><Key Key='" + key + "'>" + CertificateXml + "</Key></Step>")[0].Key;
            // GenerateKey keeps an existing plain key but replaces config.Key with its wrapped
            // form, so the text changes while GetKey still returns the original bytes.
            new PrivateKeyProvider(config).GenerateKey();

            Assert.NotEqual(key, config.Key);
            Assert.Equal(key, Convert.ToBase64String(new PrivateKeyProvider(config).GetKey()));

            // A key already wrapped is unwrapped before it is wrapped again.
            new PrivateKeyProvider(config).GenerateKey();
            Assert.Equal(key, Convert.ToBase64String(new PrivateKeyProvider(config).GetKey()));
        }

        [Fact]
        public void AKeyWithoutThumbprintDoesNotMatch()
        {
            // A configured key with no thumbprint fails the thumbprint check.
            var error = Assert.Throws<InvalidOperationException>(() => new PrivateKeyProvider(new PrivateKeyConfiguration { Key = "AQID" }).GetKey());
            Assert.Contains("did not match", error.Message);
        }
    }

    public class BlindedRecordBuilderTests
    {
        private static readonly DateTime Dob = new DateTime(1990, 1, 31);

        /// <summary>
        /// The fields come in a fixed order, and the identifiers must keep it.
        /// </summary>
        private static Field[] Fields(string firstName, string ssn)
        {
            return new[] { new Field("FirstName", firstName), new Field("SSN", ssn), new Field("DOB", Dob) };
        }

        /// <summary>
        /// Finds the one permutation of an identifier whose hash equals a hash taken from another
        /// record, which is how a variant is matched across blinded records.
        /// </summary>
        private static Permutation Variant(BlindedRecord record, string type, byte[] hash)
        {
            return record.GetIdentifierByType(type).Permutations.Single(p => p.Hash.SequenceEqual(hash));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheSameValueBlindsTheSameAndItsVariantsCarryTheirSimilarities(bool hashed)
        {
            // A null configuration builds records without hashing; the other case uses a single
            // one-iteration SHA-256 step.
            var builder = new BlindedRecordBuilder(hashed ? new[] { new HashConfiguration { Type = HashType.Sha256, Iterations = 1 } } : null);
            var bob = builder.BuildBlindedRecord(Guid.NewGuid(), Fields("bob", "123-45-6789"));
            var bobAgain = builder.BuildBlindedRecord(Guid.NewGuid(), Fields("bob", "123-45-6789"));
            var robert = builder.BuildBlindedRecord(Guid.NewGuid(), Fields("robert", "213-45-6789"));

            Assert.Equal(new[] { "FirstName", "SSN", "DOB" }, bob.Identifiers.Select(i => i.Type));
            foreach (var identifier in bob.Identifiers)
            {
                // Blinding is deterministic: equal field values give equal hashes even though the
                // record IDs differ.
                Assert.Equal(identifier.Hash, bobAgain.GetIdentifierByType(identifier.Type).Hash);
            }

            // "robert" is one of bob's nickname variants at 0.7, and the swapped SSN scores (11 -
            // 2) / 11 × 0.8, as in the permutator tests.
            Assert.Equal(0.7M, Variant(bob, "FirstName", robert.GetIdentifierByType("FirstName").Hash).Similarity);
            Assert.Equal((11 - 2.0M) / 11 * 0.8M, Variant(bob, "SSN", robert.GetIdentifierByType("SSN").Hash).Similarity);
            // The exact date is the full-similarity variant of itself.
            Assert.Equal(1.0M, Variant(bob, "DOB", bob.GetIdentifierByType("DOB").Hash).Similarity);

            // Unhashed, names pass as text while the SSN is still encrypted.
            Assert.Equal(hashed ? 32 : 3, bob.GetIdentifierByType("FirstName").Hash.Length);
            // The first assert checks that a hashed name is a 32-byte SHA-256 digest while an
            // unhashed "bob" is 3 bytes of text.
            Assert.NotEqual(Encoding.UTF8.GetBytes("123-45-6789"), bob.GetIdentifierByType("SSN").Hash);
        }
    }
}
