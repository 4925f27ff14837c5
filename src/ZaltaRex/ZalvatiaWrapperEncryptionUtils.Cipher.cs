/*
 * Symmetric encryption and decryption for the wrapper engine, done through BouncyCastle. Encrypt
 * and Decrypt only log around DoCipher, which checks and maps the algorithm name and builds a CBC
 * cipher with PKCS#5 padding. It then sets a zero IV when none is given and processes the whole
 * input in one DoFinal. Any failure inside the cipher step, such as a bad key, a bad IV length or
 * bad padding, comes out as NoSuchAlgorithmException.
 */
using System;
using jp.or.telredor.ebidfw.common.exception;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace ZaltaRex
{
    /**
     * 暗号エンジンラッパーパッケージ（共通鍵暗号）
     */
    public partial class ZalvatiaWrapperEncryptionUtils
    {
        /**
        * 暗号化を行う。
        * @param argDataBytes 暗号化する文字列のBytes
        * @param argKey 暗号鍵
        * @param argIv 初期化ベクトル（nullの場合はすべて0）
        * @param argAlgorithm 使用する暗号アルゴリズム
        * @return 暗号化されたバイトデータ
        * @throws CipherException 指定の暗号アルゴリズムが利用できない
        */
        public byte[] Encrypt(byte[] argDataBytes, byte[] argKey, byte[] argIv, String argAlgorithm)
        {
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##encrypt Start***");
            byte[] encrypted = DoCipher(true, argDataBytes, argKey, argIv, argAlgorithm);
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##encrypt End***");
            return encrypted;
        }

        /**
         * 復号化を行う。
         * @param argEncryptedBytes 復号化する文字列のバイナリ
         * @param argKey 暗号鍵
         * @param argIv 初期化ベクトル（nullの場合はすべて0）
         * @param argAlgorithm 使用する暗号アルゴリズム
         * @return 復号化した文字列のバイナリ
         * @throws CipherException 指定の暗号アルゴリズムが利用できない．
         */
        public byte[] Decrypt(byte[] argEncryptedBytes, byte[] argKey, byte[] argIv, String argAlgorithm)
        {
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##decrypt Start***");
            byte[] decrypted = DoCipher(false, argEncryptedBytes, argKey, argIv, argAlgorithm);
            logger.Debug("***ZalvatiaWrapperEncryptionUtils##decrypt End***");
            return decrypted;
        }

        /**
         * CBCモード、PKCS#5パディングで暗号化または復号化を行う。
         */
        private byte[] DoCipher(bool forEncryption, byte[] argDataBytes, byte[] argKey, byte[] argIv, String argAlgorithm)
        {
            // The null check keeps BitConverter.ToString from throwing when the data is null.
            if (logger.IsDebugEnabled)
            {
                if (argDataBytes != null)
                {
                    logger.Debug("-argDataBytes:" + BitConverter.ToString(argDataBytes));
                }
                logger.Debug("-argAlgorithm:" + argAlgorithm);
            }
            // 鍵生成と同じく、DES-EDE3はDESedeとする
            if ("DES-EDE3".Equals(argAlgorithm))
            {
                // BouncyCastle knows triple DES as "DESede", so the name is changed before it is
                // used in both the cipher name and the key parameter.
                argAlgorithm = "DESede";
            }
            else if (!"AES".Equals(argAlgorithm))
            {
                logger.Debug("暗号アルゴリズムが不正.");
                // Only "AES" and "DES-EDE3" pass, compared case-sensitively. So "aes" or a null
                // name is refused here, before any BouncyCastle call.
                throw new NoSuchAlgorithmException("暗号アルゴリズムが不正.");
            }

            byte[] result = null;
            try
            {
                // This gives "AES/CBC/PKCS5Padding" or "DESede/CBC/PKCS5Padding". BouncyCastle
                // pads these to the cipher's block size, the same bytes as PKCS#7.
                IBufferedCipher cipher = CipherUtilities.GetCipher(argAlgorithm + "/CBC/PKCS5Padding");
                // A null IV becomes one block of zeros: 16 bytes for AES and 8 for DESede. A given
                // IV of the wrong length makes Init throw, which is caught below.
                byte[] iv = argIv ?? new byte[cipher.GetBlockSize()];
                // A key length the cipher rejects, such as 15 bytes for AES, fails here and so
                // surfaces as NoSuchAlgorithmException.
                cipher.Init(forEncryption, new ParametersWithIV(ParameterUtilities.CreateKeyParameter(argAlgorithm, argKey), iv));
                // DoFinal adds padding when encrypting. When decrypting, it checks and removes the
                // padding and throws if the padding is invalid.
                result = cipher.DoFinal(argDataBytes);
            }
            catch (Exception e)
            {
                // The cause is kept as the inner exception and its message is copied, so callers
                // see the BouncyCastle message under the framework's exception type.
                throw new NoSuchAlgorithmException(e);
            }

            if (logger.IsDebugEnabled && null != result)
            {
                logger.Debug("=result:" + BitConverter.ToString(result));
            }
            return result;
        }
    }
}
