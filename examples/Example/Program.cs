// The client's part: loads the wrapper as the bidding client does, holds it as EbEncryptionUtils
// and runs one call per command word.
using System;
using System.IO;
using BrilaNia;
using Idrix;
using jp.or.telredor.ebidfw.common.utility.crypto;
using ZaltaRex;

namespace Example
{
    /// <summary>A caller's CryptoAPI provider: the card's signing provider.</summary>
    public class CardCryptoInterface : ZalvatiaCryptoInterface
    {
        /// <summary>
        /// The three overrides name the CryptoAPI provider, its type and its flags. CRYPT_SILENT
        /// makes a call fail rather than show any dialog when the provider would need the user.
        /// </summary>
        public override string providerName { get { return "JPKI Crypto Service Provider for Sign"; } }
        public override Capi.ProviderType providerType { get { return Capi.ProviderType.PROV_RSA_FULL; } }
        public override Capi.ContextFlags contextFlgs { get { return Capi.ContextFlags.CRYPT_SILENT; } }
    }

    public static class Program
    {
        private const string USAGE = @"usage: Example.exe WORD ARGS
  digest SHA|SHA-256 FILE            key AES|DES-EDE3 [BITS]
  encrypt|decrypt ALGORITHM KEYHEX IN OUT
  version                            cert PIN OUT
  sign PIN SHA256withRSA|SHA1withRSA IN OUT
  verify CERT [CRL-URL]              capi-cert OUT";

        public static int Main(string[] args)
        {
            // The engine is held through the client's interface, so only the client's calls can be
            // reached. The constructor of the concrete class sets its card provider.
            EbEncryptionUtils utils = new ZalvatiaJPKIWrapperEncryptionUtils();
            try
            {
                // With no arguments, the empty word falls to the default branch, which prints
                // usage and returns 2. Argument counts are not checked per word, so a missing
                // argument throws IndexOutOfRangeException, which the catch turns into exit code
                // 1.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "digest":
                        Console.WriteLine(Hex(utils.GetDigest(File.ReadAllBytes(args[2]), args[1])));
                        break;
                    case "key":
                        // Without BITS, the one-argument overload picks the size. A BITS value
                        // that is not a number makes int.Parse throw FormatException, which is
                        // caught below.
                        Console.WriteLine(Hex(args.Length > 2 ? utils.GetSymmetricKey(args[1], int.Parse(args[2])) : utils.GetSymmetricKey(args[1])));
                        break;
                    case "encrypt":
                        // KEYHEX is decoded by FromHex, and the overload without an IV is called.
                        File.WriteAllBytes(args[4], utils.Encrypt(File.ReadAllBytes(args[3]), FromHex(args[2]), args[1]));
                        break;
                    case "decrypt":
                        File.WriteAllBytes(args[4], utils.Decrypt(File.ReadAllBytes(args[3]), FromHex(args[2]), args[1]));
                        break;
                    case "version":
                        Console.WriteLine(utils.GetVersion());
                        break;
                    case "cert":
                        // Slot 0 is always used.
                        File.WriteAllBytes(args[2], utils.GetCertificate(args[1], 0));
                        break;
                    case "sign":
                        File.WriteAllBytes(args[4], utils.Sign(File.ReadAllBytes(args[3]), args[1], 0, args[2]));
                        break;
                    case "verify":
                        // Without CRL-URL, null is passed. Console.WriteLine prints the bool as
                        // True or False.
                        Console.WriteLine(utils.VerifyCert(File.ReadAllBytes(args[1]), args.Length > 2 ? args[2] : null));
                        break;
                    case "capi-cert":
                        // This goes to CryptoAPI through the caller's provider and does not use
                        // the engine or a PIN.
                        File.WriteAllBytes(args[1], new CardCryptoInterface().GetCertificate());
                        break;
                    default:
                        Console.Error.WriteLine(USAGE);
                        return 2;
                }
                return 0;
            }
            catch (Exception e)
            {
                // Only the exception type and message are printed. Exit code 1 means any failure,
                // 2 an unknown word, and 0 success.
                Console.Error.WriteLine(e.GetType().FullName + ": " + e.Message);
                return 1;
            }
        }

        private static string Hex(byte[] data)
        {
            // BitConverter gives "0A-FF", and removing the dashes and lowering the case gives
            // "0aff".
            return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }

        private static byte[] FromHex(string hex)
        {
            // The length is halved with integer division, so "abc" gives one byte, 0xab. A pair
            // that is not hex makes Convert.ToByte throw FormatException.
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return data;
        }
    }
}
