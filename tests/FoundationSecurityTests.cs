/*
 * Tests the encryption, hashing, claims and certificate helpers with three xUnit classes.
 * EncryptionTests checks AES round trips, chained hashes, HMAC and PBKDF2 against fixed vectors,
 * and the exact byte layout that HashBuilder hashes. IdentityTests turns claims into a
 * ClaimsContext and checks that ThreadLocal.UserContext can be read inside a task started after it
 * is set. CertificateTests uses the openssl command line to create throwaway self-signed PFX files
 * in a temp folder owned by the test instance. It loads them into an in-memory store and into the
 * current user's My store, then removes them in a finally block so the shared store is left as it
 * was.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;
using System.Text;
using System.Threading.Tasks;
using IxlaNo.Certificates;
using IxlaNo.Encryption;
using IxlaNo.IdentityModel;
using Xunit;

namespace Tests
{
    public class EncryptionTests
    {
        /// <summary>
        /// Turns a hex string into bytes, two characters per byte. For example, "0c60" gives {
        /// 0x0c, 0x60 }. Because of the integer division, a trailing odd character is ignored.
        /// </summary>
        private static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        [Fact]
        public void TextIsEncryptedWithAesCbcAndDecryptedBack()
        {
            // The key is the bytes 0 through 31. That is 32 bytes, which is the key size for
            // AES-256.
            var key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
            // The decorator adds a string interface on top of the byte encryptor: it turns text
            // into bytes before encrypting and back into text after decrypting.
            var encryptor = new UTF8DataEncryptorDecorator(new AESEncryptor(key));

            // "Grüße, 2020" has 11 characters but takes 13 bytes in UTF-8, because ü and ß each
            // use two bytes. That fits in one 16-byte block, so the Base64 result is 24 characters
            // long. A fixed expected value only works if encryption always gives the same output
            // for a given key and text.
            var cipher = encryptor.Encrypt("Grüße, 2020");
            // openssl enc -aes-256-cbc -K 000102…1f -iv 0B5B16493639060D482563051553242A
            Assert.Equal("LroSS4TT/h9fVxbXuoW5BQ==", Convert.ToBase64String(cipher));
            Assert.Equal("Grüße, 2020", encryptor.Decrypt(cipher));
            // Encrypting null does not throw. Decrypting the result gives the empty string, so
            // null and "" are the same after a round trip.
            Assert.Equal("", encryptor.Decrypt(encryptor.Encrypt(null)));

            // The test expects decrypting with a key other than the one used to encrypt to throw,
            // not to return wrong text.
            Assert.Throws<CryptographicException>(() => new AESEncryptor(new byte[32]).Decrypt(cipher));
            // Both constructors reject null when they are called, not later when the object is
            // first used.
            Assert.Throws<ArgumentNullException>(() => new AESEncryptor(null));
            Assert.Throws<ArgumentNullException>(() => new UTF8DataEncryptorDecorator(null));
        }

        [Fact]
        public void HashAlgorithmNoneEncryptsWithAZeroKeyOnlyWhenAsked()
        {
            // With the flag false, GetHash returns the UTF-8 bytes unchanged. With the flag true,
            // the 3-byte input becomes a 16-byte encrypted value, shown as 24 characters of
            // Base64.
            var none = new HashAlgorithmNone();
            Assert.Equal(Encoding.UTF8.GetBytes("abc"), none.GetHash("abc", false));
            Assert.Equal("ieIv/KlQQy038Yc6amYG+Q==", Convert.ToBase64String(none.GetHash("abc", true)));
            // The byte overload returns its input unchanged.
            Assert.Equal(new byte[] { 1, 2 }, none.GetHash(new byte[] { 1, 2 }));
        }

        [Fact]
        public void HashChainsHashEachOutputAgainInOrder()
        {
            // The providers run in the order given: SHA-256 first, then MD5 over the SHA-256
            // result.
            var chain = new HashAlgorithmHash(new KeylessHashAlgorithmProvider(HashType.Sha256), new KeylessHashAlgorithmProvider(HashType.Md5));
            // The string overload of the chain hashes the UTF-16 bytes (Encoding.Unicode), not
            // UTF-8 as the encryptor decorator uses. The expected value has to be built the same
            // way.
            var expected = MD5.Create().ComputeHash(SHA256.Create().ComputeHash(Encoding.Unicode.GetBytes("abc")));
            Assert.Equal(Convert.ToBase64String(expected), chain.GetBase64Hash("abc"));

            // RFC 4231 test case 2
            var hmac = new HashAlgorithmHash(new HmacHashAlgorithmProvider(HashType.Sha256, Encoding.ASCII.GetBytes("Jefe")));
            // With a single HMAC provider, the chain gives the keyed digest of the message bytes.
            Assert.Equal(Hex("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843"), hmac.GetHash(Encoding.ASCII.GetBytes("what do ya want for nothing?")));

            // RFC 6070: PBKDF2-HMAC-SHA1, P = "password", S = "salt", c = 4096
            var pbkdf2 = new HashAlgorithmHash(new Pbkdf2HashAlgorithmProvider(new HmacHashAlgorithmProvider(HashType.Sha1, Encoding.ASCII.GetBytes("password")), 4096));
            // The PBKDF2 provider wraps an HMAC keyed with the password, and the value passed to
            // GetHash is the salt. The result is 20 bytes, one SHA-1 output.
            Assert.Equal(Hex("4b007901b765489abead49d926f721d065a429c1"), pbkdf2.GetHash(Encoding.ASCII.GetBytes("salt")));

            // A chain with no providers returns its input unchanged.
            Assert.Equal(new byte[] { 7 }, new HashAlgorithmHash().GetHash(new byte[] { 7 }));
        }

        /// <summary>
        /// Each row gives password, salt, iterations, output length and expected hex. The last row
        /// puts NUL bytes inside both strings, so nothing may stop at a zero byte.
        /// </summary>
        [Theory]
        [InlineData("password", "salt", 1, 20, "0c0420aeb2698345cf5eac70bf2d83c965ad8ee6")]
        [InlineData("password", "salt", 2, 20, "ea600e44311f192490414fa62d3027f05da0c066")]
        [InlineData("passwordPASSWORDpassword", "saltSALTsaltSALTsaltSALTsaltSALTsalt", 4096, 25, "3dd9f6e373395ee4ea7f7ca2e34d7c5ec6114032301f108abc")]
        [InlineData("pass\0word", "sa\0lt", 4096, 16, "56fa6aa75548099dcc37d7f03425e0c3")]
        public void Pbkdf2MatchesRfc6070(string password, string salt, int iterations, int length, string expected)
        {
            // The length may be larger than one SHA-1 output, as with 25 > 20, which needs two
            // blocks cut down to 25 bytes. It may also be smaller, as with 16, which cuts the
            // first block short.
            using (var pbkdf2 = new Pbkdf2(HashType.Sha1, Encoding.ASCII.GetBytes(password), iterations, length))
            {
                Assert.Equal(Hex(expected), pbkdf2.ComputeHash(Encoding.ASCII.GetBytes(salt)));
                // Calling the same instance a second time must give the same bytes, so nothing
                // left over from the first call may change the second.
                Assert.Equal(Hex(expected), pbkdf2.ComputeHash(Encoding.ASCII.GetBytes(salt)));
            }
        }

        [Fact]
        public void UnknownHashTypesAreRefused()
        {
            // Casting 9 to HashType is refused with the same message by both the keyless provider
            // and the HMAC provider.
            Assert.Equal("Invalid HashType requested", Assert.Throws<ArgumentException>(() => new KeylessHashAlgorithmProvider((HashType)9).GetHashAlgorithm()).Message);
            Assert.Equal("Invalid HashType requested", Assert.Throws<ArgumentException>(() => new HmacHashAlgorithmProvider((HashType)9, new byte[1]).GetHashAlgorithm()).Message);
        }

        [Fact]
        public void HashBuilderHashesTheAppendedBytesInOrder()
        {
            // The expected bytes show that "AbC" with true is hashed lower-cased. A string array
            // with false adds the UTF-8 bytes of each non-null element, skips the null, and then
            // adds the element count (2) as a 4-byte int.
            var hash = new HashBuilder().Append(7).Append(true).Append("AbC", true).Append(new[] { "x", null }, false).GetHash();

            var bytes = BitConverter.GetBytes(7).Concat(BitConverter.GetBytes(true)).Concat(Encoding.UTF8.GetBytes("abc"))
                .Concat(Encoding.UTF8.GetBytes("x")).Concat(BitConverter.GetBytes(2)).ToArray();
            // The result is compared with SHA-1 over the expected bytes.
            Assert.Equal(SHA1.Create().ComputeHash(bytes), hash);
            // The same values appended in a different order must give a different hash.
            Assert.NotEqual(hash, new HashBuilder().Append(true).Append(7).Append("AbC", true).Append(new[] { "x", null }, false).GetHash());
        }
    }

    public class IdentityTests
    {
        /// <summary>
        /// Builds a UserID claim, plus an ApplicationID claim only when an application id is given.
        /// </summary>
        private static Claim[] Claims(string userId, string applicationId = null)
        {
            var claims = new List<Claim> { new Claim(UserClaimTypes.UserID, userId) };
            if (applicationId != null)
                claims.Add(new Claim(UserClaimTypes.ApplicationID, applicationId));
            return claims.ToArray();
        }

        [Fact]
        public void ClaimsBecomeTheUserContextThatFlowsWithTheCall()
        {
            var userId = Guid.NewGuid();
            var sessionId = Guid.NewGuid();
            // A second UserID claim is added after the first one. The assertion below expects the
            // first one to win.
            var identity = new ClaimsIdentity(Claims(userId.ToString(), "12").Concat(new[]
            {
                new Claim(UserClaimTypes.SessionID, sessionId.ToString()),
                new Claim(ClaimTypes.Name, "alice"),
                new Claim(UserClaimTypes.UserID, Guid.NewGuid().ToString()),
            }));

            var context = ClaimsContext.FromPrincipal(new ClaimsPrincipal(identity));
            Assert.Equal(userId, context.UserID);
            // The ApplicationID claim "12" is read as a short.
            Assert.Equal((short)12, context.ApplicationID);
            Assert.Equal(sessionId, context.SessionID);
            Assert.Equal("alice", context.UserName);

            // A task started with Task.Run after this assignment sees the same object. This shows
            // the value reaches work queued after it is set.
            ThreadLocal.UserContext = context;
            try
            {
                Assert.Same(context, Task.Run(() => ThreadLocal.UserContext).Result);
            }
            finally
            {
                // The value is reset in finally, so a failed assertion cannot leave a user context
                // behind for later code on this thread.
                ThreadLocal.UserContext = null;
            }
            Assert.Null(Task.Run(() => ThreadLocal.UserContext).Result);
        }

        [Theory]
        [InlineData(null, 1)]
        [InlineData("7", 7)]
        [InlineData("seven", 1)]
        public void ApplicationIdDefaultsToOne(string applicationId, short expected)
        {
            // A missing or non-numeric ApplicationID gives 1. "7" gives 7.
            Assert.Equal(expected, ClaimsContext.FromClaims(Claims(Guid.NewGuid().ToString(), applicationId)).ApplicationID);
        }

        [Fact]
        public void ClaimsWithoutAValidUserIdAreDenied()
        {
            // A UserID that is not a Guid is denied. An identity with no claims at all is also
            // denied.
            Assert.Throws<SecurityAccessDeniedException>(() => ClaimsContext.FromClaims(Claims("not-a-guid")));
            Assert.Throws<SecurityAccessDeniedException>(() => ClaimsContext.FromIdentity(new ClaimsIdentity()));
            // A SessionID that is not a Guid becomes null without throwing. With no Name claim,
            // UserName is null.
            var session = ClaimsContext.FromClaims(Claims(Guid.NewGuid().ToString()).Concat(new[] { new Claim(UserClaimTypes.SessionID, "x") }).ToArray());
            Assert.Null(session.SessionID);
            Assert.Null(session.UserName);
        }

        [Fact]
        public void EqualRelyingPartiesHashAlike()
        {
            var upper = new IxlaNo.IdentityModel.Configuration.RelyingPartyConfiguration { Uri = "HTTP://A", IssuerUri = " " };
            var lower = new IxlaNo.IdentityModel.Configuration.RelyingPartyConfiguration { Uri = "http://a" };
            Assert.True(upper.Equals(lower));
            // The HashSet holds only one entry, so GetHashCode must agree with this case- and
            // blank-tolerant Equals.
            Assert.Single(new HashSet<IxlaNo.IdentityModel.Configuration.RelyingPartyConfiguration> { upper, lower });
        }
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and Dispose
    /// removes it.
    /// </summary>
    public class CertificateTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "certs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A unique subject keeps lookups in the shared user store from matching certificates left
        /// there by other runs.
        /// </summary>
        private readonly string _name = "IxlaNo Test " + Guid.NewGuid().ToString("N");

        public CertificateTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Runs openssl and fails the test with its error output if the exit code is not zero.
        /// Standard error is read to the end before WaitForExit so a full pipe cannot block the
        /// child process.
        /// </summary>
        private static void OpenSsl(string arguments)
        {
            // UseShellExecute must be false for standard error to be redirected.
            var process = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true });
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, error);
        }

        /// <summary>
        /// A self-signed certificate with its key in a PFX that Mono reads (SHA-1/3DES protection).
        /// </summary>
        private string MakePfx(string file)
        {
            var path = Path.Combine(_folder, file);
            // Makes a 2048-bit RSA key without a passphrase (-nodes) and a self-signed certificate
            // valid for two days, written as .key and .pem next to each other.
            OpenSsl(string.Format("req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"/O=Ixla/CN={0}\" -keyout \"{1}.key\" -out \"{1}.pem\"", _name, path));
            // Packs the .pem and .key into a .pfx protected by the password "secret", which the
            // tests pass back when loading.
            OpenSsl(string.Format("pkcs12 -export -in \"{0}.pem\" -inkey \"{0}.key\" -out \"{0}.pfx\" -passout pass:secret -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", path));
            return path + ".pfx";
        }

        [Fact]
        public void CertificatesAreFoundBySubjectAndThumbprint()
        {
            // X.509 validity times are kept to whole seconds. Sleeping 1.1 s gives the newer
            // certificate a later start time, so "most recent" has a clear answer.
            var older = MakePfx("older");
            System.Threading.Thread.Sleep(1100);
            var newer = MakePfx("newer");
            // Both files are aimed at My / CurrentUser. This store name and location pair is the
            // key the lookups below use.
            var files = new[] { older, newer }.Select(f => new CertificateFile { File = f, Password = "secret", StoreName = StoreName.My, StoreLocation = StoreLocation.CurrentUser }).ToList();
            var memory = new InMemoryCertificateStore();
            // The loader reads the PFX files into the in-memory store only. The system store stays
            // unchanged until the explicit Add below.
            new CertificateFileLoader().Load(files, memory);

            var latest = new X509Certificate2(newer, "secret");
            var first = new X509Certificate2(older, "secret");
            // Both certificates share one subject, so this distinguished name matches both of
            // them.
            var distinguishedName = latest.SubjectName.Name;
            // The lookup uses the upper-cased name. It must ignore case and return the newer of
            // the two matches.
            Assert.Equal(latest.Thumbprint, memory.GetMostRecentDistinguishedNameCertificate(StoreName.My, StoreLocation.CurrentUser, distinguishedName.ToUpper()).Thumbprint);
            // Thumbprint lookup ignores case, and the certificate loaded from the PFX keeps its
            // private key.
            Assert.True(memory.GetByThumbprint(StoreName.My, StoreLocation.CurrentUser, first.Thumbprint.ToLower()).HasPrivateKey);
            // The store name is part of the lookup: the same thumbprint under Root finds nothing.
            Assert.Null(memory.GetByThumbprint(StoreName.Root, StoreLocation.CurrentUser, first.Thumbprint));
            Assert.Null(memory.GetMostRecentDistinguishedNameCertificate(StoreName.My, StoreLocation.CurrentUser, "CN=nobody"));

            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Only the older certificate is added at first, so a name lookup finds exactly one
            // match.
            store.Add(first);
            try
            {
                using (var reader = new CertificateStoreReader(StoreName.My, StoreLocation.CurrentUser))
                {
                    Assert.Equal(first.Thumbprint, reader.Get(distinguishedName).Thumbprint);
                    // The part before the first comma names the certificate too.
                    Assert.Equal(first.Thumbprint, reader.Get("cn=" + _name).Thumbprint);
                    Assert.Equal(first.Thumbprint, reader.GetByThumbprint(first.Thumbprint.ToLower()).Thumbprint);
                    // A name with no match throws instead of returning null, unlike the in-memory
                    // store.
                    Assert.Throws<InvalidOperationException>(() => reader.Get("CN=" + _name + "x"));
                    // The newer certificate is not in the system store yet, so looking up its
                    // thumbprint throws.
                    Assert.Throws<InvalidOperationException>(() => reader.GetByThumbprint(latest.Thumbprint));
                }

                // Once both certificates share the subject, the reader refuses to choose between
                // them and reports more than one match.
                store.Add(latest);
                using (var reader = new CertificateStoreReader(StoreName.My, StoreLocation.CurrentUser))
                {
                    Assert.Contains("More than one", Assert.Throws<InvalidOperationException>(() => reader.Get(distinguishedName)).Message);
                }
                // For the same two certificates, CertificateStore picks the most recent instead of
                // throwing.
                var windowsStore = new CertificateStore();
                Assert.Equal(latest.Thumbprint, windowsStore.GetMostRecentDistinguishedNameCertificate(StoreName.My, StoreLocation.CurrentUser, distinguishedName).Thumbprint);
                Assert.Equal(first.Thumbprint, windowsStore.GetByThumbprint(StoreName.My, StoreLocation.CurrentUser, first.Thumbprint).Thumbprint);
            }
            finally
            {
                // Both certificates are removed and the store is closed in finally, so the user's
                // My store is left as it was, even if an assertion fails.
                store.Remove(first);
                store.Remove(latest);
                store.Close();
            }
        }
    }
}
