/*
 * xUnit tests of the JPKI engine's card calls, using a card whose certificate, key and PIN
 * TestData writes to a folder. TestData.Reset runs before each test through the constructor. The
 * tests check the certificate's bytes, and check signatures with BouncyCastle against the
 * certificate's key. They also check how a wrong PIN, a missing card and missing or unusable
 * settings files map to framework exceptions. Further tests cover concurrent calls on one engine,
 * the masked PIN in the log file, and reading the certificate through CryptoAPI with a provider
 * the caller writes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using BrilaNia;
using Idrix;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility.crypto;
using SignerUtilities = Org.BouncyCastle.Security.SignerUtilities;
using Xunit;
using ZaltaRex;

namespace Tests
{
    /// <summary>The card: its certificate and signatures through PKCS#11, its certificate through CryptoAPI.</summary>
    public class CardTests
    {
        private static readonly byte[] Data = Encoding.UTF8.GetBytes("入札書データ");
        private readonly EbEncryptionUtils utils = new ZalvatiaJPKIWrapperEncryptionUtils();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own engine and runs
        /// Reset first.
        /// </summary>
        public CardTests()
        {
            // Each test starts with the card in and a settings file under DatDir that names
            // JPKI_Appli-01 and the card's module. Tests that need other conditions call Reset
            // again.
            TestData.Reset(cardPresent: true);
        }

        [Fact]
        public void GetCertificate_IsTheCardsCertificate()
        {
            // Slot 0 with the right PIN must return exactly the certificate's DER bytes.
            Assert.Equal(TestData.CardCert.GetEncoded(), utils.GetCertificate(TestData.Pin, 0));
        }

        /// <summary>
        /// The first value is the engine's algorithm name. The second is BouncyCastle's signer
        /// name, used to check the signature against the card's public key.
        /// </summary>
        [Theory]
        [InlineData("SHA256withRSA", "SHA256WITHRSA")]
        [InlineData("SHA1withRSA", "SHA1WITHRSA")]
        public void Sign_VerifiesWithTheCertificatesKey(string algorithm, string verifier)
        {
            byte[] signature = utils.Sign(Data, TestData.Pin, 0, algorithm);

            var signer = SignerUtilities.GetSigner(verifier);
            // false sets the signer up for verification.
            signer.Init(false, TestData.CardCert.GetPublicKey());
            signer.BlockUpdate(Data, 0, Data.Length);
            Assert.True(signer.VerifySignature(signature));
        }

        [Fact]
        public void WrongPin_IsALoginFailure_AndTheNextCallWorks()
        {
            // The PIN file holds "1234", so "9999" must fail login. The second call then checks
            // that the right PIN still works afterwards.
            Assert.Throws<EbEncryptionLoginFailedException>(() => utils.GetCertificate("9999", 0));

            Assert.Equal(TestData.CardCert.GetEncoded(), utils.GetCertificate(TestData.Pin, 0));
        }

        [Fact]
        public void NoCard_IsADeviceError()
        {
            // Reset unsets JPKI_CARD_DIR, which is how TestData takes the card out.
            TestData.Reset(cardPresent: false);

            // GetCertificate must report this exact message, while Sign only needs to throw the
            // same exception type.
            Assert.Equal("ICカード未挿入.", Assert.Throws<EbEncryptionDeviceException>(() => utils.GetCertificate(TestData.Pin, 0)).Message);
            Assert.Throws<EbEncryptionDeviceException>(() => utils.Sign(Data, TestData.Pin, 0, "SHA256withRSA"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NoUsableSettings_IsAnEnvironmentError(bool otherCompany)
        {
            // With false, no settings file is written anywhere. With true, one is written under
            // DatDir naming another application, although its pathSign64 is the real module. Each
            // call must report the failure under its own exception type.
            TestData.Reset(true, otherCompany ? TestData.DatDir : null, "name=Other\npathSign64=" + TestData.Module + "\n");

            Assert.Equal(ZalvatiaPKCS11DeviceException.ERROR_ENVIRONMENT_MESSAGE, Assert.Throws<CertificateException>(() => utils.GetCertificate(TestData.Pin, 0)).Message);
            Assert.Throws<SignatureException>(() => utils.Sign(Data, TestData.Pin, 0, "SHA256withRSA"));
        }

        [Fact]
        public void SettingsUnderX86_WithABrokenPathSign64_FallBackToPathSign()
        {
            // Here the settings exist only under the x86 folder, with a pathSign64 that points
            // nowhere. The certificate must still come back, so the engine has to move on to
            // pathSign.
            TestData.Reset(true, TestData.DatDirX86, "name=JPKI_Appli-01\npathSign64=/nonexistent/module.so\npathSign=" + TestData.Module + "\n");

            Assert.Equal(TestData.CardCert.GetEncoded(), utils.GetCertificate(TestData.Pin, 0));
        }

        [Fact]
        public void CallsFromTwoThreadsOnOneProvider_EachGetTheirResult()
        {
            // Eight tasks alternate GetCertificate and Sign on the one shared engine. Result waits
            // for each task and rethrows any failure as AggregateException, which fails the test.
            Task<byte[]>[] calls = new Task<byte[]>[8];
            for (int i = 0; i < calls.Length; i++)
            {
                calls[i] = i % 2 == 0
                    ? Task.Run(() => utils.GetCertificate(TestData.Pin, 0))
                    : Task.Run(() => utils.Sign(Data, TestData.Pin, 0, "SHA256withRSA"));
            }

            foreach (var call in calls)
            {
                Assert.NotEmpty(call.Result);
            }
        }

        [Fact]
        public void Sign_WithAnUnknownAlgorithm_IsRefused()
        {
            // "SHA-256" is a digest name, not a signature name, so Sign must refuse it.
            Assert.Throws<NoSuchAlgorithmException>(() => utils.Sign(Data, TestData.Pin, 0, "SHA-256"));
        }

        [Fact]
        public void GetCertificate_LogsItsStepsWithTheMaskedPin()
        {
            utils.GetCertificate(TestData.Pin, 0);

            string log;
            // The log file is looked for in the folder of the assembly that holds
            // ZalvatiaWrapperLogger.
            string path = Path.Combine(Path.GetDirectoryName(typeof(ZalvatiaWrapperLogger).Assembly.Location), "ZalvatiaWrapper.log");
            // FileShare.ReadWrite lets the file be opened while the logger may still hold it open
            // for writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                log = reader.ReadToEnd();
            }
            Assert.Contains("***ZalvatiaWrapperEncryptionUtils##getCertificate Start***", log);
            // The PIN line must read exactly "****" up to the newline, so the PIN itself never
            // appears on it.
            Assert.Contains("-argPin:****" + Environment.NewLine, log);
        }

        /// <summary>A caller's provider, as a caller of ZalvatiaCryptoInterface writes it.</summary>
        private class CardCryptoInterface : ZalvatiaCryptoInterface
        {
            public override string providerName { get { return "JPKI Crypto Service Provider for Sign"; } }
            public override Capi.ProviderType providerType { get { return Capi.ProviderType.PROV_RSA_FULL; } }
            public override Capi.ContextFlags contextFlgs { get { return Capi.ContextFlags.CRYPT_SILENT; } }
        }

        [Fact]
        public void CryptoApi_GetCertificate_IsTheCardsCertificate()
        {
            // This reads the certificate through CryptoAPI instead of the engine, and it must give
            // the same DER bytes.
            Assert.Equal(TestData.CardCert.GetEncoded(), new CardCryptoInterface().GetCertificate());
        }

        [Fact]
        public void CryptoApi_NoCard_IsADeviceError()
        {
            TestData.Reset(cardPresent: false);

            // With the card out, the CryptoAPI path must throw the same device exception type as
            // the engine.
            Assert.Throws<EbEncryptionDeviceException>(() => new CardCryptoInterface().GetCertificate());
        }
    }
}
