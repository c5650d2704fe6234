/*
 * Connects this program to a Milestone management server through the VideoOS MIP SDK and keeps the
 * connection details in the registry. StoreConnection encrypts user, password and location with
 * TripleDES through CryptoHelper. It then wraps each value with DPAPI for the current Windows
 * user, Base64-encodes it, and writes it with the mode under the key named by
 * ApplicationProductName. Login reverses those steps, registers the server with credentials chosen
 * by mode, and logs in; EasyLogin takes the details as arguments instead. After a successful login
 * the address is kept for Server(). Hashing, Encode and Decode are standalone static helpers.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using IPPSharpHelpers;
using VideoOS.Platform.License;
using System.Diagnostics;
using System.Security.Cryptography;
using VideoOS.Platform.SDK.Platform;



namespace TorviRix


{
   public class MilestoneLogin
    {




        /// <summary>
        /// Optional; every write uses ?., so with no log the messages are simply dropped.
        /// </summary>
        private EventLog _eventLog;
        /// <summary>
        /// Static and set by each constructor, so the most recently created instance decides the
        /// registry key for all of them.
        /// </summary>
        public static string ApplicationProductName { get; internal set; }
        /// <summary>
        /// Set only after a successful Login or EasyLogin; empty until then.
        /// </summary>
        private string _location = "";
        /// <summary>
        /// Key and IV bytes for the TripleDES layer. StoreConnection and Login must use the same
        /// pair, or stored values can no longer be decrypted.
        /// </summary>
        private Guid _enc = new Guid("00000000-0000-0000-0000-000000000001");
        private Guid _iv  = new Guid("00000000-0000-0000-0000-000000000002");
        public MilestoneLogin(string applicationName, EventLog eventLog = null)
        {
            MilestoneLogin.ApplicationProductName = @"Ixdalin\"+applicationName;
            _eventLog = eventLog;
        }

        /// <summary>
        /// Returns false if reading or decrypting the registry values fails, or if the SDK login
        /// throws. Server registration below sits outside any try, so its exceptions, such as an
        /// invalid Uri, reach the caller.
        /// </summary>
        public bool Login()
        {
            string user = "";
            string pw = "";
            string mode = "";
            string location = "";


            try
            {
                RegistryClass regC = new RegistryClass(ApplicationProductName);

                mode = regC.GetRegKey("type");
                string wordEncoded = regC.GetRegKey("word");
                string userEncoded = regC.GetRegKey("user");
                string locEncoded = regC.GetRegKey("location");
                // Each value is Base64-decoded, unwrapped with DPAPI, then TripleDES-decrypted,
                // the reverse of StoreConnection's order.
                byte[] word = Unprotect(Convert.FromBase64String(wordEncoded));
                byte[] userE = Unprotect(Convert.FromBase64String(userEncoded));
                byte[] loc = Unprotect(Convert.FromBase64String(locEncoded));
                var cry = new CryptoHelper(CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm.TripleDESCryptoServiceProvider,_enc.ToByteArray(),_iv.ToByteArray(),CompressionType.None));
                user = cry.DecryptStringData(userE);
                pw = cry.DecryptStringData(word);
                location = cry.DecryptStringData(loc);
            }
            catch (Exception ex)
            {
                 _eventLog?.WriteEntry("Error in setup: " + ex.Message, EventLogEntryType.Error);
  
        return false;
            }
            // Any mode other than exactly "Basic" uses a plain NetworkCredential made from the
            // stored user and password.
            if (mode != "Basic")
            {
                {
                    System.Net.NetworkCredential myCredential = new System.Net.NetworkCredential(user, pw);
                    VideoOS.Platform.SDK.Environment.AddServer(new Uri(location), myCredential);
                    _eventLog?.WriteEntry("Added Milestone server setup: "+user+ " at "+ location, EventLogEntryType.Information);
            }
            }
            else
            {

                // In Basic mode, if both user and password are empty the process's default
                // credentials are used; otherwise a credential cache is built for Basic
                // authentication.
                if (user == "" && pw == "")
                {
                  
                    NetworkCredential myCredential = CredentialCache.DefaultNetworkCredentials;
                    VideoOS.Platform.SDK.Environment.AddServer(new Uri(location), myCredential);

                    _eventLog?.WriteEntry("Added Milestone server setup: " + user + " :  at " + location, EventLogEntryType.Information);
                }
                else
                {
                    var cC = VideoOS.Platform.Login.Util.BuildCredentialCache(new Uri(location), user, pw, "Basic");
                    VideoOS.Platform.SDK.Environment.AddServer(new Uri(location), cC);
                    _eventLog?.WriteEntry("Added Milestone server setup: " + user + " :  at " + location, EventLogEntryType.Information);
                }
            }
            try
            {
                // Logs in to the server registered above; the three catch blocks differ only in
                // their log text.
                VideoOS.Platform.SDK.Environment.Login(new Uri(location));
            }
            catch (ServerNotFoundMIPException ex)
            {
                _eventLog?.WriteEntry("Error: " + ex.Message, EventLogEntryType.Error);
                return false;
            }
            catch (InvalidCredentialsMIPException ex)
            {
                _eventLog?.WriteEntry("Error credentials: " + ex.Message, EventLogEntryType.Error);
                return false;
            }

            catch (Exception ex)
            {
                _eventLog?.WriteEntry("Unsepcific error: " + ex.Message, EventLogEntryType.Error);

                return false;
            }

            _location = location;
            return true;
        }

        /// <summary>
        /// EasyLogin connects directly with the Milestone system. 
        /// </summary>
        /// <param name="location">Location of the Milestone Management: Http(s)://server:80</param>
        /// <param name="user">username</param>
        /// <param name="pw">password)</param>
        /// <param name="isBasic">true for 'basic' mode (Mobile servers), false for 'Integrated' mode</param>
        /// <returns></returns>
        public bool EasyLogin( string location, string user, string pw, bool isBasic )
        {
            // Unlike Login, this method neither reads nor writes the registry, and isBasic false
            // selects Negotiate. new Uri runs before the try, so an invalid location throws to the
            // caller.
            var mode = "Negotiate";
            if (isBasic) mode = "Basic";
            var cC = VideoOS.Platform.Login.Util.BuildCredentialCache(new Uri(location), user, pw, mode);
            VideoOS.Platform.SDK.Environment.AddServer(new Uri(location), cC); 

            try
            {
                VideoOS.Platform.SDK.Environment.Login(new Uri(location));
            }
            catch (ServerNotFoundMIPException ex)
            {
                _eventLog?.WriteEntry("Error: " + ex.Message, EventLogEntryType.Error);
                return false;
            }
            catch (InvalidCredentialsMIPException ex)
            {
                _eventLog?.WriteEntry("Error credentials: " + ex.Message, EventLogEntryType.Error);
                return false;
            }

            catch (Exception ex)
            {
                _eventLog?.WriteEntry("Unsepcific error: " + ex.Message, EventLogEntryType.Error);

                return false;
            }

            _location = location;
            return true;
        }

            /// <summary>
            /// The mode is written in plain text before any encryption. If a later step throws, the
            /// error is logged and rethrown, and any values already written stay in the registry.
            /// </summary>
            public void StoreConnection(string user, string pw, string mode, string location)
        {
            try
            {
                RegistryClass regC = new RegistryClass(ApplicationProductName);
                regC.SetRegKey("type", mode);
                var cry = new CryptoHelper(CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm.TripleDESCryptoServiceProvider, _enc.ToByteArray(), _iv.ToByteArray(), CompressionType.None));

              

                byte[] userE = cry.EncryptStringData(user);
                byte[] word = cry.EncryptStringData(pw);
                byte[] loc = cry.EncryptStringData(location);
                // CurrentUser scope ties the stored bytes to this Windows account. Under another
                // account, Unprotect hands the DPAPI blob back unchanged to the TripleDES step.
                string wordEncoded = Convert.ToBase64String(ProtectedData.Protect(word, null, DataProtectionScope.CurrentUser));
                string userEncoded = Convert.ToBase64String(ProtectedData.Protect(userE, null, DataProtectionScope.CurrentUser));
                string locEncoded = Convert.ToBase64String(ProtectedData.Protect(loc, null, DataProtectionScope.CurrentUser));
                regC.SetRegKey("word", wordEncoded);
                regC.SetRegKey("user", userEncoded);
                regC.SetRegKey("location", locEncoded);
            }
            catch (Exception ex)
            {
                _eventLog?.WriteEntry("Unsepcific error: " + ex.Message, EventLogEntryType.Error);
                throw;
            }

        }

        /// <summary>
        /// Stored values are protected for the Windows user (DPAPI), so the program's own key alone does not read
        /// them. A value stored before that carries only the encryption with that key and is taken as it is.
        /// </summary>
        private static byte[] Unprotect(byte[] stored)
        {
            // Any CryptographicException returns the input unchanged for the next decryption step;
            // a wrong user and damaged data look the same here.
            try
            {
                return ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        /// <summary>
        /// The location from the last successful login, or an empty string before one.
        /// </summary>
        public string Server()
        {
            return _location;
        }

        /// <summary>
        /// The seed is shifted by a fixed tick offset, rounded down to a multiple of ten seconds,
        /// and its milliseconds are cleared; so a shifted time of 14:32:47.380 becomes
        /// 14:32:40.000. Any seed in the same ten-second window gives the same 16-byte MD5 digest.
        /// The text uses the current culture's long date and time formats, so the result depends on
        /// those settings.
        /// </summary>
        public static byte[] Hashing(string salt, DateTime seed)
        {

            DateTime seedDT = seed;
            seedDT = seedDT.AddTicks(-872409264145);
            int sec = seedDT.Second % 10;
            seedDT = seedDT.AddSeconds(-sec);
            seedDT = seedDT.AddMilliseconds(-seedDT.Millisecond);
            System.Security.Cryptography.MD5  md5 = System.Security.Cryptography.MD5.Create();
            string seedHash = seedDT.ToLongDateString() + salt + seedDT.ToLongTimeString();
            // Encoding.Unicode yields UTF-16LE bytes, so the digest differs from hashing the same
            // text as UTF-8.
            byte[] seedH = md5.ComputeHash(Encoding.Unicode.GetBytes(seedHash));
            return seedH;
        }

        /// <summary>
        /// A type of "u" selects one fixed key and any other value selects the second; salt is
        /// passed as the IV. Returns null if encryption throws.
        /// </summary>
        public static byte[] Encode(string uName, byte[] salt, string type)
        {
            byte[] key = null;
            if (type == "u")
                key = new Guid("00000000-0000-0000-0000-000000000003").ToByteArray();
            else
                key = new Guid("00000000-0000-0000-0000-000000000004").ToByteArray();
            try
            {
                var enc = new CryptoHelper(CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm.TripleDESCryptoServiceProvider, key, salt, CompressionType.None));
                return enc.EncryptStringData(uName);
            }
            catch (Exception e)
            {
                return null;
            }
          }

        /// <summary>
        /// Counterpart of Encode: it needs the same salt and type to read the bytes back, and
        /// returns null on any failure.
        /// </summary>
        public static string Decode(byte[] encoded, byte[] salt, string type)
        {
            byte[] key = null;
            if (type == "u")
                key = new Guid("00000000-0000-0000-0000-000000000003").ToByteArray();
            else
                key = new Guid("00000000-0000-0000-0000-000000000004").ToByteArray();
            try
            {
               var dec = new CryptoHelper(CryptoHelper.CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm.TripleDESCryptoServiceProvider, key, salt, CompressionType.None));
               return dec.DecryptStringData(encoded);
                
            }
            catch (Exception e)
            {
                return null;
            }
        }
    }

}
