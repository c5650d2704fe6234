// Stand-in for the host SDK's CryptoHelper (VideoOS.Platform.License): symmetric encryption of strings with a
// key and IV handed in as an XML configuration. Strings are UTF-8; an IV longer than the block is cut to it.
// Mono refuses TripleDES keys with a DES-weak half (such as the callers' GUID keys), so TripleDES runs on the MD5 of the key.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace VideoOS.Platform.License
{
    public enum EncryptionAlgorithm { TripleDESCryptoServiceProvider, AesManaged }

    public enum CompressionType { None }

    public class CryptoHelper
    {
        private readonly EncryptionAlgorithm _algorithm;
        private readonly byte[] _key;
        private readonly byte[] _iv;

        public CryptoHelper(string configurationXml)
        {
            XElement root = XElement.Parse(configurationXml);
            _algorithm = (EncryptionAlgorithm)Enum.Parse(typeof(EncryptionAlgorithm), (string)root.Element("Algorithm"));
            _key = Convert.FromBase64String((string)root.Element("Key"));
            _iv = Convert.FromBase64String((string)root.Element("IV"));
        }

        public static string CreateSymmetricAlgorithmConfigurationXml(EncryptionAlgorithm algorithm, byte[] key, byte[] iv, CompressionType compression)
        {
            return new XElement("SymmetricAlgorithm",
                new XElement("Algorithm", algorithm),
                new XElement("Key", Convert.ToBase64String(key)),
                new XElement("IV", Convert.ToBase64String(iv)),
                new XElement("Compression", compression)).ToString();
        }

        public byte[] EncryptStringData(string data)
        {
            using (SymmetricAlgorithm alg = Create())
            {
                return Run(alg.CreateEncryptor(), Encoding.UTF8.GetBytes(data));
            }
        }

        public string DecryptStringData(byte[] data)
        {
            using (SymmetricAlgorithm alg = Create())
            {
                return Encoding.UTF8.GetString(Run(alg.CreateDecryptor(), data));
            }
        }

        private SymmetricAlgorithm Create()
        {
            SymmetricAlgorithm alg = _algorithm == EncryptionAlgorithm.AesManaged ? (SymmetricAlgorithm)new AesManaged() : new TripleDESCryptoServiceProvider();
            alg.Key = _algorithm == EncryptionAlgorithm.AesManaged ? _key : MD5.Create().ComputeHash(_key);
            byte[] iv = new byte[alg.BlockSize / 8];
            Array.Copy(_iv, iv, Math.Min(iv.Length, _iv.Length));
            alg.IV = iv;
            return alg;
        }

        private static byte[] Run(ICryptoTransform transform, byte[] data)
        {
            using (transform)
            using (var output = new MemoryStream())
            {
                using (var stream = new CryptoStream(output, transform, CryptoStreamMode.Write))
                {
                    stream.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }
    }
}
