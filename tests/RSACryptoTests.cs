/*
 * Exercises key generation, encryption and decryption against real files in a temporary folder.
 * GenerateKeysAndSource writes a key pair and a small source file, and asserts on the way. Most
 * tests start from it. Results are checked through the boolean returns, the exact text in
 * sMessage, and the bytes or XML that were written.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Shared.RSACrypto.Tests
{
    /// <summary> Tests of the three RSACrypto jobs. xunit makes one instance per test, so each test has a temporary folder of its own. </summary>
    public class RSACryptoTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs once per test instance. The "N" Guid format is 32 hex digits
        /// without hyphens, so every test gets a distinct folder.
        /// </summary>
        private readonly string sFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RSACryptoTests-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly byte[] sourceBytes = System.Text.Encoding.UTF8.GetBytes("A short secret text.");

        public void Dispose()
        {
            // The recursive flag is needed because the folder still holds keys and outputs.
            // Without it, Directory.Delete throws on a non-empty folder.
            Directory.Delete(sFolder, true);
        }

        private string InFolder(string sFileName)
        {
            return Path.Combine(sFolder, sFileName);
        }

        /// <summary>
        /// Hands back the same instance that generated the keys, so callers can reuse it. sMessage
        /// is passed as the assert text, so a failed generation shows its reason.
        /// </summary>
        private RSACrypto GenerateKeysAndSource()
        {
            RSACrypto rsaCrypto = new RSACrypto();
            string sMessage = "";

            Assert.True(rsaCrypto.GenerateRSAKeyXML(InFolder("public.xml"), InFolder("private.xml"), ref sMessage), sMessage);
            File.WriteAllBytes(InFolder("source.txt"), sourceBytes);

            return rsaCrypto;
        }

        [Fact]
        public void GenerateRSAKeyXML_WritesMatchingPublicAndPrivateKey()
        {
            GenerateKeysAndSource();

            XElement publicKey = XElement.Load(InFolder("public.xml"));
            XElement privateKey = XElement.Load(InFolder("private.xml"));
            // In the RSA XML key format, D is the private exponent. So it must be absent from the
            // public file and present in the private one, and the shared Modulus shows both files
            // belong to one pair.
            Assert.Null(publicKey.Element("D"));
            Assert.NotNull(privateKey.Element("D"));
            Assert.Equal(privateKey.Element("Modulus").Value, publicKey.Element("Modulus").Value);
        }

        [Fact]
        public void GenerateRSAKeyXML_RejectsKeySizeOutOfRangeAndEmptyTargetPath()
        {
            RSACrypto rsaCrypto = new RSACrypto();
            string sMessage = "";

            // 16392 is a multiple of 8 but 8 bits above 16384, so it is rejected for range alone.
            // The next assert checks that a rejected call leaves no public key file behind.
            Assert.False(rsaCrypto.GenerateRSAKeyXML(InFolder("public.xml"), InFolder("private.xml"), ref sMessage, 16392));
            Assert.Equal("RSACrypto: Keysize is currently limited between 384 and 16384 bits in 8 bit steps.", sMessage);
            Assert.False(File.Exists(InFolder("public.xml")));

            // sMessage is passed by ref, so this second call overwrites the first message instead
            // of adding to it.
            Assert.False(rsaCrypto.GenerateRSAKeyXML(InFolder("public.xml"), "", ref sMessage));
            Assert.Equal("RSACrypto: Target filepath for public or private key is missing.", sMessage);
        }

        [Fact]
        public void EncryptAndDecrypt_WithKeyFiles_GivesBackTheSource()
        {
            RSACrypto rsaCrypto = GenerateKeysAndSource();
            string sMessage = "";

            Assert.True(rsaCrypto.PublicEncryptFile(InFolder("source.txt"), InFolder("encrypted.bin"), ref sMessage, InFolder("public.xml")), sMessage);
            Assert.NotEqual(sourceBytes, File.ReadAllBytes(InFolder("encrypted.bin")));
            Assert.True(rsaCrypto.PrivateDecryptFile(InFolder("encrypted.bin"), InFolder("decrypted.txt"), ref sMessage, InFolder("private.xml")), sMessage);
            Assert.Equal(sourceBytes, File.ReadAllBytes(InFolder("decrypted.txt")));

            // Larger than one block of a 2048-bit key (245 bytes), and not a whole number of blocks.
            byte[] largeBytes = new byte[1000];
            // The fixed seed makes the data repeatable. With the 245-byte block from the comment
            // above, 1000 bytes is 4 full blocks (980 bytes) plus a 20-byte remainder.
            new Random(1).NextBytes(largeBytes);
            File.WriteAllBytes(InFolder("large.bin"), largeBytes);
            Assert.True(rsaCrypto.PublicEncryptFile(InFolder("large.bin"), InFolder("large.enc"), ref sMessage, InFolder("public.xml")), sMessage);
            Assert.True(rsaCrypto.PrivateDecryptFile(InFolder("large.enc"), InFolder("large.out"), ref sMessage, InFolder("private.xml")), sMessage);
            Assert.Equal(largeBytes, File.ReadAllBytes(InFolder("large.out")));
        }

        [Fact]
        public void EncryptAndDecrypt_WithKeyProperties_GivesBackTheSource()
        {
            GenerateKeysAndSource();
            // A fresh instance is used so that only the XMLPublicKey and XMLPrivateKey properties
            // supply keys. The calls below leave out the key path argument.
            RSACrypto rsaCrypto = new RSACrypto();
            rsaCrypto.XMLPublicKey = File.ReadAllText(InFolder("public.xml"));
            rsaCrypto.XMLPrivateKey = File.ReadAllText(InFolder("private.xml"));
            string sMessage = "";

            Assert.True(rsaCrypto.PublicEncryptFile(InFolder("source.txt"), InFolder("encrypted.bin"), ref sMessage), sMessage);
            Assert.NotEqual(sourceBytes, File.ReadAllBytes(InFolder("encrypted.bin")));
            Assert.True(rsaCrypto.PrivateDecryptFile(InFolder("encrypted.bin"), InFolder("decrypted.txt"), ref sMessage), sMessage);
            Assert.Equal(sourceBytes, File.ReadAllBytes(InFolder("decrypted.txt")));
        }

        [Fact]
        public void EncryptAndDecrypt_FailWithMissingSourceOrWrongKey()
        {
            RSACrypto rsaCrypto = GenerateKeysAndSource();
            string sMessage = "";

            Assert.False(rsaCrypto.PublicEncryptFile(InFolder("missing.txt"), InFolder("encrypted.bin"), ref sMessage, InFolder("public.xml")));
            // StartsWith is used because the message may carry more text after the file path.
            Assert.StartsWith("RSACrypto: Access denied or file not found on file " + InFolder("missing.txt"), sMessage);

            Assert.True(rsaCrypto.PublicEncryptFile(InFolder("source.txt"), InFolder("encrypted.bin"), ref sMessage, InFolder("public.xml")), sMessage);
            // The public key file has no D element, so decryption with it must fail. Only the
            // false result is checked, not the message.
            Assert.False(rsaCrypto.PrivateDecryptFile(InFolder("encrypted.bin"), InFolder("decrypted.txt"), ref sMessage, InFolder("public.xml")));
        }

        [Fact]
        public void PublicEncryptFile_WithNoKey_ReportsNoRSAKeyDefined()
        {
            // No key is generated, no properties are set and no key path is given. The source file
            // is written directly, so the failure can only come from the missing key.
            RSACrypto rsaCrypto = new RSACrypto();
            File.WriteAllBytes(InFolder("source.txt"), sourceBytes);
            string sMessage = "";

            Assert.False(rsaCrypto.PublicEncryptFile(InFolder("source.txt"), InFolder("encrypted.bin"), ref sMessage));
            Assert.Equal("RSACrypto: No RSAKey defined.", sMessage);
        }
    }
}
