/*
 * Reads a job name from the first argument, hands the remaining arguments to the matching
 * RSACrypto method, and turns that method's boolean result into console output and an exit code: 0
 * for success, 1 for failure or wrong usage.
 */
using System;

namespace Shared.RSACrypto.Example
{
    /// <summary> Console example: runs one RSACrypto job per call and prints OK or the call's message. </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            RSACrypto rsaCrypto = new RSACrypto();
            string sMessage = "";
            bool bRetVal;

            // Each branch needs a minimum number of arguments, and any arguments beyond those are
            // ignored. A short argument list or an unknown job name falls through to the usage
            // text.
            if (args.Length >= 3 && args[0] == "keys")
            {
                // The optional fourth argument goes through int.Parse, so a non-numeric key size
                // throws FormatException here instead of returning a message.
                if (args.Length > 3) { bRetVal = rsaCrypto.GenerateRSAKeyXML(args[1], args[2], ref sMessage, int.Parse(args[3])); }
                else { bRetVal = rsaCrypto.GenerateRSAKeyXML(args[1], args[2], ref sMessage); }
            }
            else if (args.Length >= 4 && args[0] == "encrypt") { bRetVal = rsaCrypto.PublicEncryptFile(args[1], args[2], ref sMessage, args[3]); }
            else if (args.Length >= 4 && args[0] == "decrypt") { bRetVal = rsaCrypto.PrivateDecryptFile(args[1], args[2], ref sMessage, args[3]); }
            else
            {
                Console.WriteLine("Usage:\n  keys <publicKey.xml> <privateKey.xml> [keySize]\n  encrypt <source> <target> <publicKey.xml>\n  decrypt <source> <target> <privateKey.xml>");
                return 1;
            }

            // sMessage is printed only on failure. On success it is not shown, even if the call
            // filled it.
            Console.WriteLine(bRetVal ? "OK" : sMessage);
            return bRetVal ? 0 : 1;
        }
    }
}
