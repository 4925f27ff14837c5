/*
 * xUnit tests of VerifyCert. With a URL, the engine fetches a CRL that TestData.ServeCrl serves
 * once on 127.0.0.1. It must accept an unrevoked certificate and throw for a revoked one. It must
 * also refuse an outdated list, a list signed by another key, an expired certificate, and a URL
 * that cannot be reached or parsed. With no URL, the answer comes from a validation service whose
 * list is the file named by JPKI_CVS_CRL.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using BrilaNia;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility.crypto;
using Xunit;

namespace Tests
{
    /// <summary>Certificate checks: against a CRL served on 127.0.0.1, and through the validation service.</summary>
    public class VerifyCertTests
    {
        /// <summary>
        /// Both certificates are issued in the card holder's name with the card's key. Crl lists
        /// only serial 11, so Good (10) passes and Revoked (11) is listed.
        /// </summary>
        private static readonly byte[] Good = TestData.MakeCert(10, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30)).GetEncoded();
        private static readonly byte[] Revoked = TestData.MakeCert(11, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30)).GetEncoded();
        /// <summary>
        /// A next update a week ahead keeps the list current during the tests.
        /// </summary>
        private static readonly byte[] Crl = TestData.MakeCrl(DateTime.UtcNow.AddDays(7), 11);
        private readonly EbEncryptionUtils utils = new ZalvatiaJPKIWrapperEncryptionUtils();

        [Fact]
        public void Crl_GoodCertificate_IsValid()
        {
            // ServeCrl answers a single request, so every check starts its own server on a new
            // port.
            Assert.True(utils.VerifyCert(Good, TestData.ServeCrl(Crl)));
        }

        [Fact]
        public void Crl_RevokedCertificate_IsACrlError()
        {
            // On the URL path, a revoked certificate gives an exception, not false.
            Assert.Throws<EbEncryptionCRLException>(() => utils.VerifyCert(Revoked, TestData.ServeCrl(Crl)));
        }

        [Fact]
        public void Crl_PastItsNextUpdate_IsRefused()
        {
            // A next update one day in the past makes the list out of date, even though it lists
            // no serials.
            string url = TestData.ServeCrl(TestData.MakeCrl(DateTime.UtcNow.AddDays(-1)));

            Assert.Throws<CRLException>(() => utils.VerifyCert(Good, url));
        }

        [Fact]
        public void Crl_NotSignedByTheCertificatesIssuer_IsRefused()
        {
            // The list names the issuer but is signed with another key, and leaves the revoked certificate out.
            string url = TestData.ServeCrl(TestData.MakeCrl(TestData.NewKeys().Private, DateTime.UtcNow.AddDays(7)));

            // Since this list omits serial 11, only its signature check can make this call fail.
            Assert.Throws<CRLException>(() => utils.VerifyCert(Revoked, url));
        }

        [Fact]
        public void Crl_ChecksACertificateWhoseIssuerIsInTheCertificateStore()
        {
            // This certificate has subject "bidder" and a new key but is signed with the card's
            // key. Checking it needs the issuer certificate, which is added to the CurrentUser
            // CertificateAuthority store and removed in finally.
            byte[] issued = TestData.MakeCert(13, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30), "C=JP,CN=bidder", TestData.NewKeys().Public).GetEncoded();
            var issuer = new X509Certificate2(TestData.CardCert.GetEncoded());
            var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(issuer);
            try
            {
                Assert.True(utils.VerifyCert(issued, TestData.ServeCrl(Crl)));
            }
            finally
            {
                store.Remove(issuer);
                store.Close();
            }
        }

        [Fact]
        public void ExpiredCertificate_IsRefusedBeforeTheCrl()
        {
            byte[] expired = TestData.MakeCert(12, DateTime.UtcNow.AddDays(-30), DateTime.UtcNow.AddDays(-1)).GetEncoded();

            // Nothing listens on the free port, so this exception shows the validity dates are
            // checked before any download is tried.
            Assert.Throws<CertificateExpiredException>(() => utils.VerifyCert(expired, "http://127.0.0.1:" + TestData.FreePort() + "/card.crl"));
        }

        [Fact]
        public void Crl_UnreachableOrMalformedUrl_IsAnIOError()
        {
            Assert.Throws<EbCertificateIOException>(() => utils.VerifyCert(Good, "http://127.0.0.1:" + TestData.FreePort() + "/card.crl"));
            // A refused connection and an unparseable URL must both come out as the same IO
            // exception.
            Assert.Throws<EbCertificateIOException>(() => utils.VerifyCert(Good, "not a url"));
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void Service_AnswersFromItsRevocationList(bool revoked, bool expected)
        {
            // This points the service at a file holding Crl. On this path, a revoked certificate
            // gives false instead of an exception.
            Environment.SetEnvironmentVariable("JPKI_CVS_CRL", TestData.WriteCrl(Crl));

            Assert.Equal(expected, utils.VerifyCert(revoked ? Revoked : Good, null));
        }

        [Fact]
        public void Service_Unreachable_IsAnIOErrorWithTheResourceMessage()
        {
            // Unsetting JPKI_CVS_CRL leaves the service without a list. An empty URL is passed,
            // and the message must match exactly.
            Environment.SetEnvironmentVariable("JPKI_CVS_CRL", null);

            Assert.Equal("[707][HTTPアクセスエラー]", Assert.Throws<EbCertificateIOException>(() => utils.VerifyCert(Good, "")).Message);
        }
    }
}
