/*
 * These tests cover three TorviRix helpers. MetadataExtractor pulls base64 payloads out of
 * metadata XML and cuts the rule part out of a config by its length fields. MilestoneLogin stores
 * a connection per application name, with encrypted credentials, and logs in through the SDK
 * environment, registering a credential per server URI; its Hashing, Encode and Decode are tested
 * directly. Loging writes dated lines into a day file. The login tests create a fresh application
 * name each time so one test's stored setup is not read by another.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using TorviRix;
using VideoOS.Platform.License;
using Xunit;
using SdkEnvironment = VideoOS.Platform.SDK.Environment;

namespace Backend.Tests
{
    public class MetadataExtractorTests
    {
        [Fact]
        public void GetVCDataJoinsEveryOriginalDataPayload()
        {
            // Set to true by the call when OriginalData elements are found.
            bool raw = false;
            string xml = "<m><OriginalData>" + Convert.ToBase64String(new byte[] { 1, 2, 3 }) + "</OriginalData>" +
                         "<OriginalData>" + Convert.ToBase64String(new byte[] { 4, 5 }) + "</OriginalData></m>";
            // Each OriginalData is decoded and appended in document order: 3 bytes and then 2
            // bytes give 5.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, MetadataExtractor.GetVCData(xml, ref raw));
            Assert.True(raw);
        }

        [Fact]
        public void GetVCDataDropsTheTwelveByteHeadOfTtDataAndGivesNullWithoutPayload()
        {
            bool raw = false;
            // After the first 12 bytes are dropped, only indices 12 and 13 remain, that is 9 and
            // 8.
            var payload = new byte[14];
            payload[12] = 9;
            payload[13] = 8;
            Assert.Equal(new byte[] { 9, 8 }, MetadataExtractor.GetVCData("<tt:data>" + Convert.ToBase64String(payload) + "</tt:data>", ref raw));
            // XML with no recognised payload element gives null.
            Assert.Null(MetadataExtractor.GetVCData("<m><Other>AAAA</Other></m>", ref raw));
        }

        [Fact]
        public void GetRuleConfigCutsTheRulePartByItsBigEndianLengths()
        {
            // 6 bytes head, name length 3 (big endian), name, 2 bytes, rule length 4 (big endian, one byte of it is a marker), marker, rule bytes.
            byte[] config = { 0, 0, 0, 0, 0, 0, 0, 3, 65, 66, 67, 0, 0, 0, 4, 1, 7, 8, 9 };
            // Trace: bytes 6–7 give a name length of 3, the name fills 8–10, and 11–12 are
            // skipped. Bytes 13–14 give a length of 4, the marker sits at 15, and 16–18 are
            // returned.
            Assert.Equal(new byte[] { 7, 8, 9 }, MetadataExtractor.GetRuleConfig(config));
            // Five bytes cannot hold the head and lengths, so the result is null.
            Assert.Null(MetadataExtractor.GetRuleConfig(new byte[5]));
        }
    }

    public class MilestoneLoginTests
    {
        [Fact]
        public void StoreConnectionThenLoginReadsBackTheStoredSetupAndLogsIn()
        {
            var login = new MilestoneLogin("Test" + Guid.NewGuid().ToString("N"));
            // The arguments are user, password, authentication type and server URL, all kept for a
            // later Login.
            login.StoreConnection("bob", "secret", "Negotiate", "http://vms.test:81/");
            Assert.True(login.Login());
            Assert.Equal("http://vms.test:81/", login.Server());
            var uri = new Uri("http://vms.test:81/");
            // Negotiate registers a NetworkCredential for the server, and the URI is added to
            // LoggedIn.
            var credential = Assert.IsType<NetworkCredential>(SdkEnvironment.Servers[uri]);
            Assert.Equal("bob", credential.UserName);
            Assert.Equal("secret", credential.Password);
            Assert.Contains(uri, SdkEnvironment.LoggedIn);

            login.StoreConnection("ann", "pw", "Basic", "http://vms.test:82/");
            Assert.True(login.Login());
            // Basic registers a CredentialCache holding a Basic entry instead.
            var cache = Assert.IsType<CredentialCache>(SdkEnvironment.Servers[new Uri("http://vms.test:82/")]);
            Assert.Equal("ann", cache.GetCredential(new Uri("http://vms.test:82/"), "Basic").UserName);
        }

        [Fact]
        public void TheProgramsKeyAloneDoesNotReadAStoredPasswordAndOneStoredWithItStillLogsIn()
        {
            var login = new MilestoneLogin("Test" + Guid.NewGuid().ToString("N"));
            login.StoreConnection("bob", "secret", "Negotiate", "http://vms.test:85/");
            // Reads the private key and IV Guids by reflection and builds a TripleDES helper from
            // them alone.
            Guid key = (Guid)typeof(MilestoneLogin).GetField("_enc", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(login);
            Guid iv = (Guid)typeof(MilestoneLogin).GetField("_iv", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(login);
            var programKey = new CryptoHelper(CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm.TripleDESCryptoServiceProvider, key.ToByteArray(), iv.ToByteArray(), CompressionType.None));
            var registry = new IPPSharpHelpers.RegistryClass(MilestoneLogin.ApplicationProductName);
            string read;
            try
            {
                // Decrypting the stored value with only that key must not give back the password.
                // A CryptographicException counts as not reading it.
                read = programKey.DecryptStringData(Convert.FromBase64String(registry.GetRegKey("word")));
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                read = null;
            }
            Assert.NotEqual("secret", read);

            // A value encrypted with that key alone is still accepted by Login and used as the
            // password.
            registry.SetRegKey("word", Convert.ToBase64String(programKey.EncryptStringData("stored before")));
            Assert.True(login.Login());
            Assert.Equal("stored before", Assert.IsType<NetworkCredential>(SdkEnvironment.Servers[new Uri("http://vms.test:85/")]).Password);
        }

        [Fact]
        public void BasicLoginWithEmptyUserAndPasswordTakesTheDefaultCredentials()
        {
            var login = new MilestoneLogin("Test" + Guid.NewGuid().ToString("N"));
            login.StoreConnection("", "", "Basic", "http://vms.test:83/");
            Assert.True(login.Login());
            // With Basic and an empty user and password, the shared default network credentials
            // instance is registered.
            Assert.Same(CredentialCache.DefaultNetworkCredentials, SdkEnvironment.Servers[new Uri("http://vms.test:83/")]);
        }

        [Fact]
        public void LoginWithoutAStoredSetupFails()
        {
            var login = new MilestoneLogin("Test" + Guid.NewGuid().ToString("N"));
            // With nothing stored, Login fails and Server() gives an empty string.
            Assert.False(login.Login());
            Assert.Equal("", login.Server());
        }

        [Fact]
        public void EasyLoginAddsTheServerWithTheModeAndLogsIn()
        {
            var login = new MilestoneLogin("Test");
            // With the last argument false, the credential is cached under Negotiate.
            Assert.True(login.EasyLogin("http://vms.test:84/", "eve", "pw", false));
            Assert.Equal("http://vms.test:84/", login.Server());
            var cache = Assert.IsType<CredentialCache>(SdkEnvironment.Servers[new Uri("http://vms.test:84/")]);
            Assert.Equal("eve", cache.GetCredential(new Uri("http://vms.test:84/"), "Negotiate").UserName);
        }

        [Fact]
        public void EncodeAndDecodeRoundTripForBothTypes()
        {
            // Encode and Decode share the salt produced by Hashing.
            byte[] salt = MilestoneLogin.Hashing("salt", new DateTime(2026, 3, 4, 5, 6, 7));
            foreach (string type in new[] { "u", "p" })
            {
                // Non-ASCII text must survive the round trip, and the encoded bytes must differ
                // from plain UTF-8.
                byte[] encoded = MilestoneLogin.Encode("operator ä", salt, type);
                Assert.NotEqual(Encoding.UTF8.GetBytes("operator ä"), encoded);
                Assert.Equal("operator ä", MilestoneLogin.Decode(encoded, salt, type));
            }
            // The same text encodes differently for "u" and "p".
            Assert.NotEqual(MilestoneLogin.Encode("x", salt, "u"), MilestoneLogin.Encode("x", salt, "p"));
        }

        [Fact]
        public void HashingIsTheSameWithinOneTenSecondStepOfTheSeed()
        {
            // The seed is shifted by a fixed number of ticks; this seed lands on the start of a step.
            DateTime stepStart = new DateTime(2026, 1, 1, 10, 0, 0).AddTicks(872409264145);
            byte[] hash = MilestoneLogin.Hashing("salt", stepStart);
            // 9.5 s after the step start gives the same hash, 10 s starts a new one, and another
            // salt string changes it.
            Assert.Equal(hash, MilestoneLogin.Hashing("salt", stepStart.AddSeconds(9.5)));
            Assert.NotEqual(hash, MilestoneLogin.Hashing("salt", stepStart.AddSeconds(10)));
            Assert.NotEqual(hash, MilestoneLogin.Hashing("other", stepStart));
        }
    }

    public class LogingTests
    {
        [Fact]
        public void SendLogWritesADatedLineToTheDayFileOnlyWhenTheLogFolderExists()
        {
            // Under MONO_IOMAP=all the folder check takes the name as it is, while the file is opened with '/' for '\',
            // so the test runs in a new working folder and makes both.
            string before = Environment.CurrentDirectory;
            // A fresh temporary working folder keeps the relative log paths apart from other runs.
            // The finally block restores the old folder.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                string file = Path.Combine("c:", "DebugIxdalinMIP", string.Format("{0:yyyy-MM-dd}.log", DateTime.Today));
                string logFile = "";
                // The folder does not exist yet, so nothing is written and logFile stays empty.
                Loging.SendLog(false, "not written", ref logFile, "Main");
                Assert.Equal("", logFile);

                Directory.CreateDirectory(@"c:\DebugIxdalinMIP");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                Loging.SendLog(true, "written line", ref logFile, "Main");
                // After a write, logFile holds the day file's name.
                Assert.Equal(Path.GetFileName(file), logFile);
                // ReadWrite sharing lets the read succeed even if the file is still open for
                // writing.
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    string text = reader.ReadToEnd();
                    // A written line holds the source name and then the message, each after "; ".
                    Assert.Contains("; Main; written line", text);
                    Assert.DoesNotContain("not written", text);
                }
            }
            finally
            {
                Environment.CurrentDirectory = before;
            }
        }
    }
}
