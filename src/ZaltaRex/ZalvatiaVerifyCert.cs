/*
 * Checks an X.509 certificate in one of two ways. Without a URL it uses a subclass's CVS check;
 * with a URL it downloads and checks a CRL itself. The CRL path first checks the validity period,
 * then downloads the CRL, using proxy credentials from Proxy.config when a proxy applies. It
 * parses the CRL with BouncyCastle and checks its issuer and signature against a locally built
 * chain. It then rejects a stale list and finally looks up the serial number. That path signals
 * every rejection with an exception and otherwise returns true.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using jp.or.telredor.ebidfw.common.exception;
using log4net;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace ZaltaRex
{
    public abstract class ZalvatiaVerifyCert
    {
        private static readonly ILog logger = ZalvatiaWrapperLogger.GetLogger();
        private static readonly string PROXY_SETTINGS = "Proxy.config";
        /// <summary>
        /// Empty by default and kept between calls; LoadProxySettings overwrites each one only when
        /// its key exists in the file.
        /// </summary>
        private string proxyUser = "";
        private string proxyPass = "";

        public string ProxyUser
        {
            get { return proxyUser; }
            set { proxyUser = value; }
        }

        public string ProxyPass
        {
            get { return proxyPass; }
            set { proxyPass = value; }
        }

        /**
         * プロキシ設定情報を読み込む
         */
        public void LoadProxySettings()
        {
            try
            {
                // Looks for Proxy.config beside the assembly that defines the runtime type, which
                // may be a subclass's assembly rather than this one.
                var configPath = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), PROXY_SETTINGS);

                if (File.Exists(configPath))
                {
                    ExeConfigurationFileMap filemap = new ExeConfigurationFileMap();
                    filemap.ExeConfigFilename = configPath;
                    Configuration configuration = ConfigurationManager.OpenMappedExeConfiguration(filemap, ConfigurationUserLevel.None);
                    var user = configuration.AppSettings.Settings["PROXY_USER"];
                    if (user != null)
                    {
                        proxyUser = user.Value;
                    }
                    var pass = configuration.AppSettings.Settings["PROXY_PASSWORD"];
                    if (pass != null)
                    {
                        proxyPass = pass.Value;
                    }
                }
                // Only the user name is logged, never the password.
                logger.Debug("proxyUser: " + proxyUser);
            }
            catch (Exception e)
            {
                logger.Debug(e);
            }
        }

        /**
         * 証明書の検証を行う。
         * @param argCert 検証する証明書
         * @param argUrlPoint CRL配布ポイント
         * @return true 検証OK, false 検証NG
         * @throws VerifyCertException 証明書の検証中にエラーが発生した．
         */
        public bool VerifyCert(X509Certificate2 argCert, string argUrlPoint)
        {
            // Whitespace-only URLs count as absent; for example, "  " goes to the CVS check.
            if (argUrlPoint == null || argUrlPoint.Trim().Length == 0)
            {
                // CRL配布ポイントの指定がない場合は、CVSを使用する
                return this.VerifyCertCVS(argCert);
            }
            else
            {
                // CRL配布ポイントの指定がある場合は、CRLのダウンロードを行う
                return this.VerifyCertCRLCheck(argCert, argUrlPoint);
            }
        }

        /**
         * 失効リスト（CRL）を利用して、証明書検証
         */
        protected bool VerifyCertCRLCheck(X509Certificate2 argCert,
            string argUrlPoint)
        {
            //証明書の検査
            CheckValidity(argCert);

            //CRL配布ポイントにアクセスして、CRLのダウンロード
            X509Crl crl = null;

            // 指定urlでCRLを取得する。
            Uri uri = null;
            try
            {
                uri = new Uri(argUrlPoint);
            }
            catch (UriFormatException e)
            {
                // A malformed URL is reported as the same I/O exception type as a failed download.
                throw new EbCertificateIOException(e);
            }
            byte[] crlEncoded = null;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    // Credentials are loaded and applied only when the WebClient's proxy would
                    // really be used for this URI. Proxy.config is reread on every such download,
                    // so edits take effect on the next verification.
                    if (!wc.Proxy.IsBypassed(uri))
                    {
                        logger.Debug("プロキシ利用あり");
                        LoadProxySettings();
                        if (!String.IsNullOrEmpty(this.ProxyUser))
                        {
                            logger.Debug("プロキシ認証あり");
                            wc.Proxy.Credentials = new NetworkCredential(this.ProxyUser, this.ProxyPass);
                        }
                    }
                    crlEncoded = wc.DownloadData(uri);
                }
            }
            catch (WebException e)
            {
                throw new EbCertificateIOException(e);
            }

            // ダウンロードしたCRLがnullの場合は、配布ポイント接続失敗とみなし、処理を終了する。
            if (crlEncoded == null)
            {
                throw new FileNotFoundException("証明書失効リストが見つからない");
            }

            // ダウンロードしたCRLを読み込む。
            try
            {
                X509CrlParser reader = new X509CrlParser();
                crl = reader.ReadCrl(crlEncoded);
            }
            catch (Org.BouncyCastle.Security.Certificates.CrlException e)
            {
                throw new CRLException(e);
            }

            // Guards the later checks in case the parser hands back no CRL instead of throwing.
            if (crl == null)
            {
                throw new CRLException("解析したCRLがnull");
            }

            // CRLの発行者と署名を検証する。
            // 発行者の公開鍵は、証明書ストアから組み立てた証明書チェーンの発行者証明書（自己署名の
            // 証明書では証明書自身）から取り、その鍵で証明書の署名も検証できることを確かめる。
            var bCertificate = DotNetUtilities.FromX509Certificate(argCert);
            // A CRL from a different issuer is rejected before any signature work is done.
            if (!crl.IssuerDN.Equivalent(bCertificate.IssuerDN))
            {
                throw new CRLException("CRLの発行者が証明書の発行者と異なる.");
            }
            try
            {
                using (X509Chain chain = new X509Chain())
                {
                    // Revocation checking is turned off so that building the chain makes no
                    // revocation lookups of its own; the chain is used only to find the issuer
                    // certificate.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.Build(argCert);
                    // Math.Min keeps the index in range: a three-element chain gives index 1, and
                    // a one-element chain gives 0.
                    X509Certificate2 issuer = chain.ChainElements[Math.Min(1, chain.ChainElements.Count - 1)].Certificate;
                    var issuerKey = DotNetUtilities.FromX509Certificate(issuer).GetPublicKey();
                    // Both Verify calls throw on a mismatch instead of returning a flag; the catch
                    // below turns those failures into CRLException.
                    bCertificate.Verify(issuerKey);
                    crl.Verify(issuerKey);
                }
            }
            catch (GeneralSecurityException e)
            {
                throw new CRLException(e);
            }

            //現在の時間
            DateTime now = DateTime.Now;
            logger.Debug("now:" + now.ToLongDateString());

            //次回更新期限が切れている場合は、エラー
            if (crl.NextUpdate != null)
            {
                DateTime crlNextUpdate = crl.NextUpdate.Value;
                logger.Debug("crlNextUpdate:" + crlNextUpdate.ToLongDateString());
                // A NextUpdate equal to now already counts as stale; a CRL with no NextUpdate
                // skips this check.
                if (crlNextUpdate.CompareTo(now) <= 0)
                {
                    throw new CRLException("NextUpdateが過ぎているCRLである.");
                }
            }

            //CRL配布ポイントから取得したCRLに、
            //チェック対象の証明書のシリアルナンバーが登録されているかを検査する。
            if (logger.IsDebugEnabled)
            {
                logger.Debug("serialNumber(byte):" + BitConverter.ToString(argCert.GetSerialNumber()));
                logger.Debug("serialNumber(string):" + argCert.GetSerialNumberString());
            }
            // GetSerialNumberString gives the serial as big-endian hex, which is parsed in base
            // 16; for example, "0A1B" becomes 2587, matched against the revoked entries' serial
            // numbers.
            var entry = crl.GetRevokedCertificate(new BigInteger(argCert.GetSerialNumberString(), 16));
            if (entry != null)
            {
                // 失効日取得
                DateTime revDate = entry.RevocationDate;
                logger.Debug("revDate:" + revDate.ToLongDateString());

                // A listed entry whose revocation date is still in the future does not fail the
                // check.
                if (revDate.CompareTo(now) <= 0)
                {
                    throw new EbEncryptionCRLException("証明書が失効している.");
                }
            }

            // Every failed check above throws, so this method only ever returns true.
            return true;
        }

        /**
         * 証明書有効期間確認
         */
        protected void CheckValidity(X509Certificate2 certificate)
        {
            // The expired and not-yet-valid catches come before the general CertificateException
            // catch because both derive from it. Each BouncyCastle exception is rethrown as the
            // framework type with the same name.
            try
            {
                var bCertificate = DotNetUtilities.FromX509Certificate(certificate);
                bCertificate.CheckValidity();
            }
            catch (Org.BouncyCastle.Security.Certificates.CertificateExpiredException e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.CertificateExpiredException(e);
            }
            catch (Org.BouncyCastle.Security.Certificates.CertificateNotYetValidException e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.CertificateNotYetValidException(e);
            }
            catch (Org.BouncyCastle.Security.Certificates.CertificateException e)
            {
                throw new jp.or.telredor.ebidfw.common.exception.CertificateException(e);
            }
        }

        /**
         * CVS利用で証明書検証
         */
        protected abstract bool VerifyCertCVS(X509Certificate2 argCert);

        protected abstract string GetMessage(int code, string msgKey);
    }
}
