using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The tests' card (a folder for the native stand-ins), certificates and CRLs made with
    /// BouncyCastle, the settings file that names the card's module, and CRL files and servers.
    /// </summary>
    internal static class TestData
    {
        internal const string Pin = "1234";
        internal const string DatDir = "C:/Program Files/Common Files/e-gov_app/load_path";
        internal const string DatDirX86 = "C:/Program Files (x86)/Common Files/e-gov_app/load_path";
        internal static readonly string Module = Path.Combine(Path.GetDirectoryName(typeof(TestData).Assembly.Location), "libjpkicard.so");
        internal static readonly string Work = Path.Combine(Path.GetTempPath(), "zalvatia-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly AsymmetricCipherKeyPair Keys = NewKeys();
        internal static readonly X509Certificate CardCert = MakeCert(1, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));

        static TestData()
        {
            string card = Path.Combine(Work, "card");
            Directory.CreateDirectory(card);
            File.WriteAllBytes(Path.Combine(card, "cert.der"), CardCert.GetEncoded());
            File.WriteAllText(Path.Combine(card, "pin"), Pin);
            using (var writer = new StreamWriter(Path.Combine(card, "key.pem")))
            {
                new PemWriter(writer).WriteObject(Keys.Private);
            }
        }

        internal static AsymmetricCipherKeyPair NewKeys()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        /// <summary>Puts the card in the reader, or takes it out, and writes only the given settings file.</summary>
        internal static void Reset(bool cardPresent, string datDir = DatDir, string settings = null)
        {
            Environment.SetEnvironmentVariable("JPKI_CARD_DIR", cardPresent ? Path.Combine(Work, "card") : null);
            foreach (string dir in new[] { DatDir, DatDirX86 })
            {
                if (File.Exists(dir + "/default.dat"))
                {
                    File.Delete(dir + "/default.dat");
                }
            }
            if (datDir != null)
            {
                Directory.CreateDirectory(datDir);
                File.WriteAllText(datDir + "/default.dat", settings ?? "name=JPKI_Appli-01\npathSign64=" + Module + "\n");
            }
        }

        /// <summary>A certificate issued with the card's key, to the card holder unless a subject and its key are given.</summary>
        internal static X509Certificate MakeCert(long serial, DateTime notBefore, DateTime notAfter, string subject = "C=JP,CN=JPKI card holder", AsymmetricKeyParameter publicKey = null)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(serial));
            generator.SetIssuerDN(new X509Name("C=JP,CN=JPKI card holder"));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(notBefore);
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(publicKey ?? Keys.Public);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", Keys.Private));
        }

        /// <summary>A DER CRL that lists the given serials as revoked an hour ago.</summary>
        internal static byte[] MakeCrl(DateTime nextUpdate, params long[] revoked)
        {
            return MakeCrl(Keys.Private, nextUpdate, revoked);
        }

        /// <summary>The same CRL, signed with the given key.</summary>
        internal static byte[] MakeCrl(AsymmetricKeyParameter signer, DateTime nextUpdate, params long[] revoked)
        {
            var generator = new X509V2CrlGenerator();
            generator.SetIssuerDN(CardCert.SubjectDN);
            generator.SetThisUpdate(DateTime.UtcNow.AddDays(-2));
            generator.SetNextUpdate(nextUpdate);
            foreach (long serial in revoked)
            {
                generator.AddCrlEntry(BigInteger.ValueOf(serial), DateTime.UtcNow.AddHours(-1), CrlReason.KeyCompromise);
            }
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signer)).GetEncoded();
        }

        /// <summary>Writes a CRL file for the validation service stand-in and returns its path.</summary>
        internal static string WriteCrl(byte[] crl)
        {
            string path = Path.Combine(Work, Guid.NewGuid().ToString("N") + ".crl");
            File.WriteAllBytes(path, crl);
            return path;
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Serves the CRL once on 127.0.0.1 and returns its URL.</summary>
        internal static string ServeCrl(byte[] crl)
        {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(() =>
            {
                listener.GetContext().Response.Close(crl, true);
                listener.Close();
            });
            return prefix + "card.crl";
        }
    }
}
