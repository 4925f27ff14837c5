/*
 * Implements the EbEncryptionUtils operations. Digests and symmetric keys are computed locally
 * with BouncyCastle after the algorithm names are checked and normalized. Signing, certificate
 * retrieval and certificate checks go to an IZalvatiaPKIProvider, wrapped in debug logging that
 * masks PINs. Encrypt and Decrypt delegate to their four-argument overloads. The provider must be
 * set before Sign, GetCertificate or VerifyCert is called, and random is created on the first key
 * generation.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using jp.or.telredor.ebidfw.common.exception;
using jp.or.telredor.ebidfw.common.utility.crypto;
using log4net;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace ZaltaRex
{
    /**
     * 暗号エンジンラッパーパッケージ
     */
    public partial class ZalvatiaWrapperEncryptionUtils : EbEncryptionUtils
    {
        private static readonly ILog logger = ZalvatiaWrapperLogger.GetLogger();

        // PINマスク文字
        private static string MASK_CHAR = "*";

        /// <summary>
        /// Created by the first GetSymmetricKey call and reused by later calls on the same
        /// instance.
        /// </summary>
        protected SecureRandom random;

        protected IZalvatiaPKIProvider provider;

        private object _lock = new object();

        /**
        * 暗号化を行う。
        * @param argDataBytes 暗号化する文字列のBytes
        * @param argKey 暗号鍵
        * @param argAlgorithm 使用する暗号アルゴリズム
        * @return 暗号化されたバイトデータ
        * @throws CipherException 指定の暗号アルゴリズムが利用できない
        */
        public byte[] Encrypt(byte[] argDataBytes, byte[] argKey, String argAlgorithm)
        {
            // Passes null as the third argument of the four-argument overload, which does the
            // actual work.
            return Encrypt(argDataBytes, argKey, null, argAlgorithm);
        }


        /**
         * 復号化を行う。
         * @param argEncryptedBytes 復号化する文字列のバイナリ
         * @param argKey 暗号鍵
         * @param argAlgorithm 使用する暗号アルゴリズム
         * @return 復号化した文字列のバイナリ
         * @throws CipherException 指定の暗号アルゴリズムが利用できない．
         */
        public byte[] Decrypt(byte[] argEncryptedBytes, byte[] argKey, String argAlgorithm)
        {
            return Decrypt(argEncryptedBytes, argKey, null, argAlgorithm);
        }

        /**
         * ハッシュ値を計算する。
         * @param argDataBytes 暗号化する文字列のBytes
         * @param argAlgorithm 使用する暗号アルゴリズム
         * @return ハッシュ値のバイナリ
         * @throws CipherException 指定の暗号アルゴリズムが利用できない
         */
        public byte[] GetDigest(byte[] argDataBytes, String argAlgorithm)
        {
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##getDigest Start***");
            if (logger.IsDebugEnabled)
            {
                if (argDataBytes != null)
                {
                    logger.Debug("-argDataBytes:" + BitConverter.ToString(argDataBytes));
                }
                logger.Debug("-argAlgorithm:" + argAlgorithm);
            }
            // Only the exact strings "SHA" and "SHA-256" are accepted, so case matters and null
            // fails; for example, "sha-256" throws NoSuchAlgorithmException.
            if (!"SHA".Equals(argAlgorithm) && !"SHA-256".Equals(argAlgorithm))
            {
                logger.Debug("暗号アルゴリズムが不正.");
                throw new NoSuchAlgorithmException("暗号アルゴリズムが不正.");
            }
            // アルゴリズムに、SHAを指定してきた場合はSHA1とする
            if ("SHA".Equals(argAlgorithm))
            {
                // This is the name DigestUtilities uses for SHA-1.
                argAlgorithm = "SHA1";
            }

            byte[] digest = null;
            try
            {
                // Any failure in this block, including a null argDataBytes, is rethrown as
                // NoSuchAlgorithmException.
                var md = DigestUtilities.GetDigest(argAlgorithm);
                // ハッシュ化するデータを渡す
                md.BlockUpdate(argDataBytes, 0, argDataBytes.Length);
                //ハッシュ値を計算する
                digest = new byte[md.GetDigestSize()];
                // The buffer is sized from the digest, 20 bytes for SHA1 and 32 for SHA-256, so
                // DoFinal writes the whole hash starting at offset 0.
                md.DoFinal(digest, 0);
            }
            catch (Exception e)
            {
                throw new NoSuchAlgorithmException(e);
            }

            if (logger.IsDebugEnabled && null != digest)
            {
                logger.Debug("=digest:" + BitConverter.ToString(digest));
            }
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##getDigest End***");
            return digest;
        }

        /**
         * 署名を行う。
         * @param argData 署名するデータ
         * @param argPin 署名に使用するJPKIカードのPIN
         * @param argSlot PKCS11_get_private_key関数で指定されたスロットのエントリ番号
         * @param argAlgorithm 使用する暗号アルゴリズム
         * @return 署名されたバイトデータ
         * @throws CipherException CMSの処理に失敗した．
         */
        public byte[] Sign(byte[] argData, String argPin, int argSlot, String argAlgorithm)
        {

            logger.Debug("***ZalvatiaWrapperEncryptionUtils##sign Start***");
            // Debug output includes the full data in hex but never the raw PIN.
            if (logger.IsDebugEnabled)
            {
                if (argData != null)
                {
                    logger.Debug("-argData:" + BitConverter.ToString(argData));
                }
                // Shows only the PIN's length; for example, "1234" is logged as "****".
                logger.Debug("-argPin:" + MaskText(argPin));
                logger.Debug("-argSlot:" + argSlot);
                logger.Debug("-argAlgorithm: " + argAlgorithm);
            }

            // argSlot is only logged; the provider receives the data, the PIN and the algorithm.
            byte[] signedData = provider.Sing(argData, argPin, argAlgorithm);
            if (logger.IsDebugEnabled && null != signedData)
            {
                logger.Debug("=signedData:" + BitConverter.ToString(signedData));
            }
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##sign End***");
            return signedData;
        }

        /**
         * 共通鍵（セッション鍵）を生成する。
         * @param argAlgorithm 暗号アルゴリズム
         * @return 共通鍵
         * @throws CipherException 指定の暗号アルゴリズムが利用できない
         */
        public byte[] GetSymmetricKey(String argAlgorithm)
        {
            // A key size of 0 tells the overload below to use the algorithm's default.
            return GetSymmetricKey(argAlgorithm, 0);
        }

        /**
         * 共通鍵（セッション鍵）を生成する。
         * @param argAlgorithm 暗号アルゴリズム
         * @param argKeySize 鍵サイズ(ビット)
         * @return 共通鍵
         * @throws CipherException 指定の暗号アルゴリズムが利用できない
         */
        public byte[] GetSymmetricKey(String argAlgorithm, int argKeySize)
        {
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##getSymmetricKey Start***");
            logger.Debug("-argAlgorithm: " + argAlgorithm);
            logger.Debug("-argKeySize:" + argKeySize);
            // "DES-EDE3" becomes BouncyCastle's "DESede" with 192 bits by default, and "AES"
            // defaults to 128 bits. A nonzero size is kept; for example, ("AES", 256) gives a
            // 32-byte key. Any other name throws.
            if ("DES-EDE3".Equals(argAlgorithm))
            {
                argAlgorithm = "DESede";
                if (argKeySize == 0)
                {
                    argKeySize = 192;
                }
            }
            else if ("AES".Equals(argAlgorithm))
            {
                if (argKeySize == 0)
                {
                    argKeySize = 128;
                }
            }
            else
            {
                logger.Debug("暗号アルゴリズムが不正.");
                throw new NoSuchAlgorithmException("暗号アルゴリズムが不正.");
            }

            CipherKeyGenerator keyGenerater = GeneratorUtilities.GetKeyGenerator(argAlgorithm);
            KeyGenerationParameters param = null;
            // 疑似乱数生成器の初期シード設定
            if (null == random)
            {
                // Seeded with 20 bytes from its own GenerateSeed, once per instance.
                random = SecureRandom.GetInstance("SHA1PRNG");
                random.SetSeed(random.GenerateSeed(20));
            }

            // 鍵アルゴリズム設定
            byte[] secureKey;
            // A size the algorithm does not support fails in Init or GenerateKey and is rethrown
            // as NoSuchAlgorithmException.
            try
            {
                param = new KeyGenerationParameters(random, argKeySize);
                keyGenerater.Init(param);
                // 共通鍵生成
                secureKey = keyGenerater.GenerateKey();
            }
            catch (Exception e)
            {
                throw new NoSuchAlgorithmException(e);
            }

            if (logger.IsDebugEnabled && null != secureKey)
            {
                logger.Debug("=secretKey length:" + secureKey.Length);
            }
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##getSymmetricKey End***");
            return secureKey;
        }

        /**
         * JPKIから公的個人認証の証明書を取得する。
         * @return 公的個人認証の証明書
         * @throws CertificateException エラーが発生した（ログイン失敗、証明書取得）
         * @throws DeviceException エラーが発生した（未接続、メディアエラー）
         */
        public byte[] GetCertificate(string argPin, int argSlot)
        {
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##getCertificate Start***");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("-argPin:" + MaskText(argPin));
                logger.Debug("-argSlot:" + argSlot);
            }
            // argSlot is only logged here as well; the certificate bytes come straight from the
            // provider.
            byte[] cert = provider.GetCertificate(argPin);

            if (logger.IsDebugEnabled && null != cert)
            {
                logger.Debug("-certificate:" + BitConverter.ToString(cert));
            }
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##getCertificate End***");
            return cert;
        }

        /**
         * 証明書の検証を行う。
         * @param argCert 検証する証明書
         * @param argUrlPoint CRL配布ポイント
         * @return true 検証OK, false 検証NG
         * @throws VerifyCertException 証明書の検証中にエラーが発生した．
         */
        public bool VerifyCert(byte[] argCert, string argUrlPoint) 
        {
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##VerifyCert Start***");
            if (logger.IsDebugEnabled)
            {
                if (argCert != null)
                {
                    logger.Debug("-argCert:\n" + BitConverter.ToString(argCert));
                }
                logger.Debug("-argUrlPoint:\n" + argUrlPoint);
            }
            bool result;
            // Bytes that do not parse as a certificate throw from this constructor before the
            // provider is called; the certificate object is disposed once the provider returns.
            using (X509Certificate2 x509Cert = new X509Certificate2(argCert))
            {
                // Exceptions from the provider propagate unchanged; only a returned false takes
                // the failure log branch.
                result = provider.VerifyCert(x509Cert, argUrlPoint);
            }
            if (result)
            {
                logger.Debug("***証明書検証成功.");
            }
            else
            {
                logger.Debug("***証明書検証失敗.");
            }
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##VerifyCert End***");
            return result;
        }

        /**
         * バージョンを返す.
         */
        public int GetVersion()
        {
            // A fixed constant, not read from assembly metadata.
            return 3;
        }

        /**
         * 文字列をマスクする.
         */
        private string MaskText(string text)
        {
            // Null becomes an empty string so the debug log line still builds when no PIN is
            // given.
            if (text == null)
            {
                return "";
            }
            var builder = new StringBuilder();
            for (var i = 0; i < text.Length; i++)
            {
                builder.Append(MASK_CHAR);
            }
            return builder.ToString();
        }
    }
}
