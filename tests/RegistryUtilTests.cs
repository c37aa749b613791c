/*
 * Tests RegistryUtil's value storage and its password encryption. Each storage test writes under a
 * new GUID path below OCULARIS_PATH, so values from earlier runs or other tests never show up. The
 * tests cover string round trips with and without a path, and a null result for a missing key or
 * value. They also check the exception for a value that is not a string, the false return and
 * standard-error message of a failed write, and how SubKey moves the root for new instances. The
 * encryption tests check the round trip and a null result for damaged or null input.
 */
using System;
using System.IO;
using PRISALIN.Utilities;
using Xunit;

namespace Tests
{
    // The values land in Mono's machine hive; each test writes under a new GUID path of its own.
    public class RegistryUtilTests
    {
        private readonly RegistryUtil util = new RegistryUtil();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own path.
        /// </summary>
        private readonly string path = RegistryConstants.OCULARIS_PATH + "\\" + Guid.NewGuid().ToString("N");

        [Fact]
        public void WriteThenReadGivesTheValueBackWithAndWithoutAPath()
        {
            Assert.True(util.Write(path, RegistryConstants.NETC_USER, "operator"));
            Assert.Equal("operator", util.Read(path, RegistryConstants.NETC_USER));

            string name = "Test" + Guid.NewGuid().ToString("N");
            // This overload takes no path; the GUID in the name keeps each run's value apart.
            Assert.True(util.Write(name, "at the root"));
            Assert.Equal("at the root", util.Read(name));
        }

        [Fact]
        public void MissingKeyOrValueReadsNullAndANonStringValueThrows()
        {
            Assert.Null(util.Read(path, RegistryConstants.NETC_USER));
            // The port is stored as an int; creating the key does not make the user value appear,
            // and reading the int as a string is expected to throw.
            Assert.True(util.Write(path, RegistryConstants.NETC_PORT, 8080));
            Assert.Null(util.Read(path, RegistryConstants.NETC_USER));
            Assert.Throws<InvalidCastException>(() => util.Read(path, RegistryConstants.NETC_PORT));
        }

        [Fact]
        public void AFailedWriteReturnsFalseAndShowsTheMessageOnStandardError()
        {
            // Standard error is swapped out and restored in finally, so a failing assertion cannot
            // leave it redirected for later tests.
            TextWriter saved = Console.Error;
            StringWriter error = new StringWriter();
            Console.SetError(error);
            try
            {
                // A null value is expected to make Write fail and return false.
                Assert.False(util.Write(path, RegistryConstants.NETC_USER, null));
            }
            finally
            {
                Console.SetError(saved);
            }
            // The message names the value being written, here "NetCUser".
            Assert.StartsWith("Writing registry NetCUser: ", error.ToString());
        }

        [Fact]
        public void SubKeyMovesTheRootForEveryInstance()
        {
            // A SubKey set on one instance is expected to affect instances created later, so the
            // original is saved and restored in finally to keep other tests on the usual root.
            string saved = util.SubKey;
            try
            {
                util.SubKey = "SOFTWARE\\Test" + Guid.NewGuid().ToString("N");
                Assert.True(new RegistryUtil().Write(path, RegistryConstants.NETC_USER, "moved"));
                // The key exists under the moved root, which shows the new instance wrote there.
                Assert.NotNull(util.BaseRegistryKey.OpenSubKey(util.SubKey + "\\" + path));
                util.SubKey = saved;
                // With the root restored, the value written under the moved root cannot be found.
                Assert.Null(new RegistryUtil().Read(path, RegistryConstants.NETC_USER));
            }
            finally
            {
                util.SubKey = saved;
            }
        }
    }

    public class PasswordEncryptionTests
    {
        private readonly RegistryUtil util = new RegistryUtil();

        [Fact]
        public void EncryptThenDecryptGivesTheClearTextBack()
        {
            string cipher = util.Encrypt("s3cret pass");
            Assert.NotEqual("s3cret pass", cipher);
            Assert.Equal("s3cret pass", util.Decrypt(cipher));
        }

        [Fact]
        public void BadBase64AChangedCipherTextAndNullGiveNull()
        {
            byte[] data = Convert.FromBase64String(util.Encrypt("s3cret pass"));
            // Flipping every bit of the last byte damages the cipher text; Decrypt is expected to
            // return null rather than throw.
            data[data.Length - 1] ^= 0xFF;
            Assert.Null(util.Decrypt(Convert.ToBase64String(data)));
            Assert.Null(util.Decrypt("not base64!"));
            Assert.Null(util.Decrypt(null));
            // Encrypt is expected to return null for null input.
            Assert.Null(util.Encrypt(null));
        }
    }
}
