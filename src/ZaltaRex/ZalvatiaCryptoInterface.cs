/*
 * Reads the signature certificate from a CryptoAPI provider that a subclass chooses by supplying
 * the provider name, type and acquire flags. GetCertificate acquires a context on the default
 * container, opens the AT_SIGNATURE key, and reads KP_CERTIFICATE in two calls, first the size and
 * then the data. A finally block releases whichever handles were obtained. Each failed call
 * records the Win32 error, which the catch block maps to a device, login or certificate exception.
 * A static lock lets only one sequence run at a time across all instances.
 */
using System;
using System.Runtime.InteropServices;
using Idrix;
using log4net;

namespace ZaltaRex
{
    /**
     * 電子入札システム 暗号ラッパー用JPKIインターフェースクラス
     */
    public abstract class ZalvatiaCryptoInterface
    {
        private static readonly ILog logger = ZalvatiaWrapperLogger.GetLogger();
        /// <summary>
        /// Static, so calls are serialized across every instance and subclass, not just per object.
        /// </summary>
        private static object _lock = new object();

        // エラーコード
        private const int SCARD_E_NOT_READY = unchecked((int)0x80100010); // 0x80100010 = 接続できませんでした
        private const int SCARD_W_WRONG_CHV = unchecked((int)0x8010006b); // 0x8010006b = PINが誤っています
        private const int SCARD_W_CHV_BLOCKED = unchecked((int)0x8010006c); // 0x8010006c = 試行回数がオーバーしたため無効になっています

        // プロバイダ名を返す.
        public abstract string providerName { get; }

        // 証明書保存場所を返す.
        public abstract Capi.ProviderType providerType { get; }

        // 認証モードを返す.
        public abstract Capi.ContextFlags contextFlgs { get; }

        /**
         * 証明書を取得する
         * @return 証明書のバイナリデータ．
         * @throws EbEncryptionDeviceException　デバイスにアクセスして失敗した場合．
         * @throws EbEncryptionLoginFailedException パスワード間違い．
         * @throws CertificateException 証明書の取得に失敗した場合．
         */
        public byte[] GetCertificate()
        {
            lock (_lock)
            {
            logger.Debug("GetCertificate() start.");

            // C API関連オブジェクト生成
            IntPtr hProv = new IntPtr();
            IntPtr hKey = new IntPtr();
            // These flags record which handles were actually obtained, so the finally block
            // releases only those and never passes an unacquired handle to destroy or release.
            bool hProvUse = false;
            bool hKeyUse = false;

            byte[] certificate = null;
            // Stays 0 when the exception comes from something other than a failed CAPI call, which
            // sends it to the generic CertificateException branch.
            int lastError = 0;
            try
            {
                // コンテキスト初期化
                logger.Debug("Capi.CryptAcquireContext call.");
                // A null container name makes CryptoAPI open the provider's default key container.
                if (!CapiCall.CryptAcquireContextCall(ref hProv, null, providerName, (uint)providerType, contextFlgs))
                {
                    // 異常終了
                    // エラーの原因を取得する
                    lastError = Marshal.GetLastWin32Error(); // デバイス未接続(0x80100010)、パスワード不一致(0x8010006b)、ロック(0x8010006c)
                    throw new Exception("CryptAcquireContext failed.");
                }
                else
                {
                    logger.Debug("Capi.CryptAcquireContext returned.");
                    hProvUse = true; // 初期化済みとなったので、呼出しを有効にする
                }

                // 利用中の証明書取得
                logger.Debug("Capi.CryptGetUserKey call.");
                if (!CapiCall.CryptGetUserKeyCall(hProv, Capi.KeySpecifier.AT_SIGNATURE, ref hKey))
                {
                    // 異常終了
                    // エラーの原因を取得する
                    lastError = Marshal.GetLastWin32Error();
                    throw new Exception("CryptGetUserKey failed.");
                }
                else
                {
                    logger.Debug("Capi.CryptGetUserKey returned.");
                    hKeyUse = true; // 証明書取得済みとなったので、利用中の証明書の呼出しを有効にする
                }

                // 証明書パラメータ取得可能データサイズ取得
                uint dataLen = 0;
                logger.Debug("Capi.CryptGetKeyParam(size get) call.");
                // This first call passes a null buffer, so the provider only writes the
                // certificate's byte length into dataLen; the next call fills a buffer of exactly
                // that size.
                if (!CapiCall.CryptGetKeyParamCall(hKey, Capi.KeyParameter.KP_CERTIFICATE, null, ref dataLen, 0))
                {
                    // 異常終了
                    // エラーの原因を取得する
                    lastError = Marshal.GetLastWin32Error();
                    throw new Exception("CryptGetKeyParam(size get) failed.");
                }
                else
                {
                    logger.Debug("Capi.CryptGetKeyParam(size get) returned.");
                }

                // 証明書パラメータ取得可能データ取得
                certificate = new byte[dataLen];
                logger.Debug("Capi.CryptGetKeyParam(data get) call.");
                // dataLen is passed by ref again, so the provider may rewrite it, but the array
                // keeps the length from the first call.
                if (!CapiCall.CryptGetKeyParamCall(hKey, Capi.KeyParameter.KP_CERTIFICATE, certificate, ref dataLen, 0))
                {
                    // 異常終了
                    // エラーの原因を取得する
                    lastError = Marshal.GetLastWin32Error();
                    throw new Exception("CryptGetKeyParam(data get) failed.");
                }
                else
                {
                    logger.Debug("Capi.CryptGetKeyParam(data get) returned.");
                }
            }
            catch (Exception e)
            {
                logger.Debug(e);
                // Only the wrong-PIN code becomes a login failure. Not-ready and blocked both
                // become device exceptions with different messages, and any other code, including
                // 0, becomes a CertificateException.
                if (lastError == SCARD_E_NOT_READY)
                {
                    // カードリーダー/Windows認証スマートカードが接続していない場合、
                    // 接続を促すメッセージを表示する
                    throw new jp.or.telredor.ebidfw.common.exception.EbEncryptionDeviceException("カードリーダー接続不備または、カードが挿入されていません.", e);
                }
                else if (lastError == SCARD_W_WRONG_CHV)
                {
                    // PIN（暗証番号）が誤っている場合
                    throw new jp.or.telredor.ebidfw.common.exception.EbEncryptionLoginFailedException("PINが誤っています.", e);
                }
                else if (lastError == SCARD_W_CHV_BLOCKED)
                {
                    // PIN（暗証番号）の入力回数が上限値を超えた場合、
                    // 「ICカードがロックされています」というメッセージが表示される
                    throw new jp.or.telredor.ebidfw.common.exception.EbEncryptionDeviceException("ICカードがロックされています.", e);
                }
                else
                {
                    // lastError is appended in signed decimal, so codes with the high bit set
                    // appear as negative numbers.
                    throw new jp.or.telredor.ebidfw.common.exception.CertificateException("証明書取得失敗.(" + lastError + ")", e);
                }
            }
            finally
            {
                logger.Debug("GetCertificate() entered finally block.");
                // 証明書破棄処理
                if (hKeyUse)
                {
                    CapiCall.CryptDestroyKeyCall(hKey);
                }

                // モジュール終了
                if (hProvUse)
                {
                    CapiCall.CryptReleaseContextCall(hProv, 0);
                }
            }

            logger.Debug("GetCertificate() end.");
            // Reached only when all four CAPI calls succeeded, so certificate holds the bytes from
            // the second read.
            return certificate;
            }
        }
    }
}
