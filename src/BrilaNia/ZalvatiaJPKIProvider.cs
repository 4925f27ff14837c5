/*
 * Implements IZalvatiaPKIProvider for JPKI cards: certificate reading and signing go through the
 * PKCS#11 interface, and certificate checks go through ZalvatiaJPKIVerifyCert. GetCertificate and
 * Sing run the same sequence under the per-provider lock. Each obtains an interface if none is
 * held, logs in with the PIN, performs its operation, then logs out and drops the reference in
 * finally, so a new instance comes from GetInstance each time. A device error while obtaining the
 * interface becomes CertificateException or SignatureException respectively. Errors from login,
 * reading or signing propagate unwrapped after logout.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using ZaltaRex;
using jp.or.telredor.ebidfw.common.exception;

namespace BrilaNia
{
    /// <summary>
    /// JPKI証明書の処理を行うクラスです。
    /// 署名、署名検証、証明書取得を行います。
    /// </summary>
    public class ZalvatiaJPKIProvider : IZalvatiaPKIProvider
    {
        /// PKCS11クラスのインスタンスへの参照
        private ZalvatiaJPKIPKCS11Interface pkcs11Interface;

        /// 認証局へのアクセスを伴わない証明書のチェックを行うクラスのインスタンスへの参照
        private ZalvatiaJPKIVerifyCert verifyCertInterface = null;

        /// <summary>
        /// Pkcs11Interfaceメンバを取得および設定します。
        /// </summary>
        public ZalvatiaJPKIPKCS11Interface Pkcs11Interface
        {
            get { return pkcs11Interface; }
            // An interface assigned here serves only the next GetCertificate or Sing call, since
            // both clear the field when they finish.
            set { pkcs11Interface = value; }
        }

        /// <summary>
        /// VerifyCertInterfaceメンバを取得および設定します。
        /// </summary>
        public ZalvatiaJPKIVerifyCert VerifyCertInterface
    	{
	        get { return verifyCertInterface;}
	        set { verifyCertInterface = value;}
        }

        /// <summary>
        /// ロックオブジェクト
        /// </summary>
        private Object _lock = new Object();

        /// <summary>
        /// 証明書の取得
        /// </summary>
        /// <param name="argPinNo">ICカードに設定されているPIN番号</param>
        /// <returns>ICカードから取得した証明書のバイナリデータ </returns>
        public byte[] GetCertificate(string pinNo)
        {
            byte[] cert = null;
            // Obtaining the interface, login, read and logout run under one per-provider lock, so
            // calls on the same provider cannot interleave card sessions, and none finds the
            // reference cleared by another.
            lock(_lock) {
                try
                {
                    // This is null on every call unless the setter supplied an instance, because
                    // the finally block below always clears the field.
                    if (pkcs11Interface == null)
                    {
                        pkcs11Interface = ZalvatiaJPKIPKCS11Interface.GetInstance();
                    }
                }
                catch (ZalvatiaPKCS11DeviceException ex)
                {
                    throw new CertificateException(ex);
                }

                try
                {
                    // Login sits inside the try so that Logout in finally still runs when login
                    // itself throws.
                    pkcs11Interface.Login(pinNo);

                    #region PKCS11Interface.GetCertificateメソッドコール
                    cert = pkcs11Interface.GetCertificate();
                    #endregion
                }
                finally
                {
                    pkcs11Interface.Logout();
                    // Clearing the reference discards the logged-out interface, so the next call
                    // builds a fresh one through GetInstance.
                    pkcs11Interface = null;
                }
            }
            return cert;
        }

        /// <summary>
        /// 署名
        /// </summary>
        /// <param name="argData">署名対象データ</param>
        /// <param name="argPinNo">ICカードに設定されているPIN番号</param>
        /// <param name="argAlgorithm">署名アルゴリズム("SHA-1" か "SHA-256")</param>
        /// <returns>ICカードの署名機能から生成した署名データ</returns>
        public byte[] Sing(byte[] argData, string pinNo, string argAlgorithm)
        {
            byte[] signature = null;

            lock(_lock) {
                try
                {
                    if (pkcs11Interface == null)
                    {
                        pkcs11Interface = ZalvatiaJPKIPKCS11Interface.GetInstance();
                    }
                }
                catch (ZalvatiaPKCS11DeviceException ex)
                {
                    // This is the same wrapping as in GetCertificate, but with SignatureException,
                    // so callers can tell a signing failure apart from a certificate read failure.
                    throw new SignatureException(ex);
                }

                try
                {
                    // Login処理
                    pkcs11Interface.Login(pinNo);

                    #region PKCS11Interface.Signメソッドコール
                    // argData and argAlgorithm are handed unchanged to the interface's Sign.
                    // Whatever it returns becomes the method's result once logout has run.
                    signature = pkcs11Interface.Sign(argData, argAlgorithm);
                    #endregion

                }
                finally
                {

                    pkcs11Interface.Logout();
                    pkcs11Interface = null;
                }
            }
            return signature;
        }

        /// <summary>
        /// 認証局へのアクセスを伴わない証明書のチェックを行います。
        /// </summary>
        /// <param name="argCert">入札参加者が入札時に付与した署名及び証明書の検証用証明書</param>
        /// <param name="argUrlPoint">失効リスト等を参照場所を記述した情報アクセスポイントに記述されたURLの格納された
        ///                      テキスト情報。（“；”区切りで複数格納されている） argCertの拡張情報に含まれるURL情報</param>
        /// <returns>検証結果（正当な認可証明書：true、不当な認可証明書：false）</returns>
        public bool VerifyCert(X509Certificate2 argCert, string argUrlPoint)
        {
            // The verifier is created lazily and kept for later calls. Unlike the card operations,
            // this path takes no lock.
            if (verifyCertInterface == null)
            {
                verifyCertInterface = new ZalvatiaJPKIVerifyCert();
            }

            // Verification works on a separate X509Certificate2 built from argCert and disposed
            // when the call returns, so the caller's object is not disposed here.
            using (X509Certificate2 cert = new X509Certificate2(argCert))
            {
                return verifyCertInterface.VerifyCert(cert, argUrlPoint);
            }
        }
    }
}
