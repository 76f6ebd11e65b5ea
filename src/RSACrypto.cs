/*
 * Encrypts and decrypts whole files with RSA and generates XML key pairs for it. The public
 * encrypt and decrypt methods both delegate to RSAAlgorithm. RSAAlgorithm probes file access,
 * loads a key from a file or from the XML properties, transforms the file block by block and
 * writes the result. Every public method reports failure by returning false and putting the reason
 * in sMessage; sMessage is not touched on success.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Shared.RSACrypto
{
    /// <summary>
    /// The two XML key properties are read only by RSAAlgorithm, and only as a fallback when no key
    /// file path is given; GenerateRSAKeyXML does not fill them.
    /// </summary>
    public class RSACrypto
    {       
        /// <summary>Gets or sets the XML public key.</summary>
        public string XMLPublicKey { get; set; }
        /// <summary>Gets or sets the XML private key.</summary>
        public string XMLPrivateKey { get; set; }

        /// <summary> RSA sourcefile encryption with the public key. </summary>
        public bool PublicEncryptFile(string sSourceFilePath, string sTargetFilePath, ref string sMessage, string sPublicKeyFilePath = "", int nKeySize = 2048)
        {
            // A non-blank key file path takes priority over XMLPublicKey.
            return RSAAlgorithm(true, sSourceFilePath, sTargetFilePath, ref sMessage, sPublicKeyFilePath, nKeySize);
        }
        /// <summary> RSA sourcefile decryption with the private key. </summary>
        public bool PrivateDecryptFile(string sSourceFilePath, string sTargetFilePath, ref string sMessage, string sPrivateKeyFilePath = "", int nKeySize = 2048)
        {
            // Input must come from PublicEncryptFile with the matching key pair, since decryption
            // splits it into key-size blocks.
            return RSAAlgorithm(false, sSourceFilePath, sTargetFilePath, ref sMessage, sPrivateKeyFilePath, nKeySize); 
        }
        /// <summary> RSA set of XML Keyfiles generation. XMLPublicKey and XMLPrivateKey properties can be manually set as parameter after calling
        /// this function, but is not required.</summary>
        public bool GenerateRSAKeyXML(string sPublicTargetFilePath, string sPrivateTargetFilePath, ref string sMessage, int nKeySize = 2048)
        {
            bool bRetVal = false;

            // Only the bounds are checked here; anything else about the size is left to the
            // provider, whose exceptions the catch below turns into sMessage.
            if (nKeySize >= 384 && nKeySize <= 16384)
            {
                if (!string.IsNullOrWhiteSpace(sPublicTargetFilePath) && !string.IsNullOrWhiteSpace(sPrivateTargetFilePath))
                {
                    try
                    {
                        // OpenOrCreate creates an empty file where none exists, so both key files
                        // exist after this probe even if generation later fails.
                        if (HasFileAccess(sPublicTargetFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, ref sMessage) &&
                            HasFileAccess(sPrivateTargetFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, ref sMessage))
                        {
                            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider(nKeySize))
                            {
                                // true includes the private parameters; false exports only the
                                // public modulus and exponent.
                                string sPrivateKeyXml = provider.ToXmlString(true);
                                string sPublicKeyXml = provider.ToXmlString(false);

                                // Each file is overwritten in full by WriteXML.
                                WriteXML(sPrivateTargetFilePath, sPrivateKeyXml);
                                WriteXML(sPublicTargetFilePath, sPublicKeyXml);
                            }

                            // Reached only after both files were written; any exception above
                            // skips it and leaves false.
                            bRetVal = true;
                        }
                    }
                    catch (Exception ex) { sMessage = string.Format("RSACrypto: {0}", ex.Message); }
                }
                else { sMessage = "RSACrypto: Target filepath for public or private key is missing."; }
            }
            else { sMessage = "RSACrypto: Keysize is currently limited between 384 and 16384 bits in 8 bit steps."; }

            return bRetVal;
        }

        /// <summary> RSA encrypt and decrypt. It's possible to set the key file with "sKeyFilePath" or the XMLPublicKey or XMLPrivateKey property.</summary>
        private bool RSAAlgorithm(bool bEncrypt, string sSourceFilePath, string sTargetFilePath, ref string sMessage, string sKeyFilePath = "", int nKeySize = 16384 /*Keysize should be between: 384 and 16384*/)
        {
            bool bRetVal = false;

            // Same bounds as GenerateRSAKeyXML; the default of 16384 only applies to callers that
            // omit the size, and the public methods always pass theirs.
            if (nKeySize >= 384 && nKeySize <= 16384)
            {
                if (!string.IsNullOrWhiteSpace(sSourceFilePath) && !string.IsNullOrWhiteSpace(sTargetFilePath))
                {
                    try
                    {
                        if (HasFileAccess(sSourceFilePath, FileMode.Open, FileAccess.Read, ref sMessage) &&
                            HasFileAccess(sTargetFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, ref sMessage))
                        {
                            // nKeySize only sizes the provider at construction; FromXmlString
                            // below replaces the key, so RSA.KeySize afterwards follows the loaded
                            // key.
                            using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider(nKeySize))
                            {
                                string sXMLKey = null;

                                //key file
                                if (!string.IsNullOrWhiteSpace(sKeyFilePath))
                                {
                                    // On failure HasFileAccess has already set sMessage, so this
                                    // path returns false without overwriting it.
                                    if (HasFileAccess(sKeyFilePath, FileMode.Open, FileAccess.Read, ref sMessage))
                                    {
                                        sXMLKey = ReadXML(sKeyFilePath);
                                    }
                                    else { return false; }
                                }
                                else if (bEncrypt && !string.IsNullOrWhiteSpace(XMLPublicKey)) { sXMLKey = XMLPublicKey; }
                                else if (!bEncrypt && !string.IsNullOrWhiteSpace(XMLPrivateKey)) { sXMLKey = XMLPrivateKey; }
                                else { sMessage = "RSACrypto: No RSAKey defined."; return false; }

                                //set key
                                RSA.FromXmlString(sXMLKey);
                                //read sourcefile data
                                byte[] bytes = ReadFile(sSourceFilePath);

                                //RSA to work, block by block: a PKCS#1 v1.5 block holds at most key size / 8 - 11
                                //bytes of data and key size / 8 bytes encrypted. One block at least, also for an empty file.
                                int nBlockSize = RSA.KeySize / 8 - (bEncrypt ? 11 : 0);
                                int nOffset = 0;
                                using (MemoryStream result = new MemoryStream())
                                {
                                    do
                                    {
                                        // For a 500-byte file encrypted with a 2048-bit key,
                                        // chunks are 245, 245 and 10 bytes, giving 3 × 256 = 768
                                        // bytes of output; decrypting those 768 bytes takes three
                                        // 256-byte chunks.
                                        byte[] block = new byte[Math.Min(nBlockSize, bytes.Length - nOffset)];
                                        Array.Copy(bytes, nOffset, block, 0, block.Length);
                                        // false selects PKCS#1 v1.5 padding rather than OAEP,
                                        // which is what the 11-byte overhead above assumes.
                                        if (bEncrypt) { block = RSA.Encrypt(block, false); }
                                        else { block = RSA.Decrypt(block, false); }
                                        result.Write(block, 0, block.Length);
                                        // Advancing by the full block size means only the last
                                        // chunk can be short.
                                        nOffset += nBlockSize;
                                    } while (nOffset < bytes.Length);
                                    // The whole transformed output is held in memory before
                                    // anything is written.
                                    bytes = result.ToArray();
                                }

                                //write
                                WriteFile(sTargetFilePath, bytes);
                            }

                            bRetVal = true;
                        }
                    }
                    catch (Exception ex) { sMessage = string.Format("RSACrypto: {0}", ex.Message); }
                }
                else { sMessage = "RSACrypto: Source or target filepath is missing."; }
            }
            else { sMessage = "RSACrypto: Keysize is currently limited between 384 and 16384 bits in 8 bit steps."; }

            return bRetVal;
        }

        /// <summary>
        /// Opens the file and disposes of it at once, purely as a test; the stream is never used
        /// for reading or writing.
        /// </summary>
        private bool HasFileAccess(string sFilePath, FileMode fileMode, FileAccess fileAccess, ref string sMessage)
        {
            try
            {
                // With OpenOrCreate this creates the file when it is missing.
                using (FileStream stream = new FileInfo(sFilePath).Open(fileMode, fileAccess))
                {
                    return true;
                }
            }
            catch (Exception ex) { sMessage = string.Format("RSACrypto: Access denied or file not found on file {0}\nMessage: {1}", sFilePath, ex.Message); }

            return false;
        }

        /// <summary>
        /// Reads the whole key file as text for RSAAlgorithm to pass to FromXmlString.
        /// </summary>
        private string ReadXML(string sFilePath)
        {
            using (StreamReader reader = new StreamReader(sFilePath))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Replaces any existing content of the file.
        /// </summary>
        private void WriteXML(string sFilePath, string sXML)
        {
            using (StreamWriter writer = new StreamWriter(sFilePath))
            {
                writer.Write(sXML);
            }
        }

        /// <summary>
        /// Loads the entire source file into memory, which the block loop then walks by offset.
        /// </summary>
        private byte[] ReadFile(string sFilePath)
        {
            return File.ReadAllBytes(sFilePath);
        }

        /// <summary>
        /// Creates the target file or replaces it entirely with the transformed bytes.
        /// </summary>
        private void WriteFile(string sFilePath, byte[] bytes)
        {
            File.WriteAllBytes(sFilePath, bytes);
        }
    }
}
