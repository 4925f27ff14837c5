/*
 * Builds the JPKI PKCS#11 interface object through a static factory, because the constructor is
 * private. GetInstance holds a class-wide lock while it asks the base class to load the PKCS#11
 * library using the pathSign and pathSign64 key names. It tries first with the flag false and, if
 * that throws ZalvatiaPKCS11DeviceException, tries again with the flag true. It returns a new
 * instance after whichever load succeeds. Each call constructs a fresh object, and no instance is
 * cached between calls.
 */
using System;

namespace BrilaNia
{
    /// <summary>
    /// JPKIのPKCS11Interface
    /// </summary>
    public class ZalvatiaJPKIPKCS11Interface : ZaltaRex.ZalvatiaPKCS11Interface
    {
        /// <summary>
        /// ロックオブジェクト
        /// </summary>
        private static Object _lock = new Object();

        /// <summary>
        /// 秘密鍵ファイル格納ディレクトリキー名（x86）
        /// </summary>
        private static readonly string LIB_PATH_KEY = "pathSign";

        /// <summary>
        /// 秘密鍵ファイル格納ディレクトリキー名（x64）
        /// </summary>
        private static readonly string LIB_PATH64_KEY = "pathSign64";

        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly log4net.ILog logger = ZaltaRex.ZalvatiaWrapperLogger.GetLogger();

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        private ZalvatiaJPKIPKCS11Interface()
            : base()
        {
        }

        /// <summary>
        /// インスタンスを返却します。
        /// 生成に失敗した場合は、ZalvatiaPKCS11DeviceExceptionクラスの例外をスローします。
        /// </summary>
        public static ZalvatiaJPKIPKCS11Interface GetInstance()
        {
            // 生成途中にGetInstanceメソッドが呼ばれ、
            // 初期化完了していないインスタンスを返却する事を防止
            lock(_lock) {
                ZalvatiaJPKIPKCS11Interface retInstance = null;
                if(retInstance == null)
                {
                    // Cドラプロ、Program Filesを参照し、見つかったもののみで処理する
                    try
                    {
                        // If this load throws ZalvatiaPKCS11DeviceException, the error code is
                        // logged at debug level and control falls through to the second attempt.
                        // Any other exception type leaves the method from here.
                        ZaltaRex.ZalvatiaPKCS11Interface.GetPkcs11Library(false, LIB_PATH_KEY, LIB_PATH64_KEY);
                        retInstance = new ZalvatiaJPKIPKCS11Interface();
                        return retInstance;
                    }
                    catch(ZaltaRex.ZalvatiaPKCS11DeviceException ex)
                    {
                        logger.Debug("Program Files配下のdefault.dat情報からの初期処理失敗:" + ex.ErrorCode, ex);
                    }

                    try
                    {
                        // デバック用データを参照する
                        ZaltaRex.ZalvatiaPKCS11Interface.GetPkcs11Library(true, LIB_PATH_KEY, LIB_PATH64_KEY);
                        retInstance = new ZalvatiaJPKIPKCS11Interface();
                    }
                    catch (ZaltaRex.ZalvatiaPKCS11DeviceException ex)
                    {
                        logger.Debug("Program Files (x86)配下のdefault.dat情報からの初期処理失敗:" + ex.ErrorCode, ex);
                        // A failure on the second attempt is logged and rethrown, so callers see
                        // the device exception only when both loads have failed.
                        throw ex;
                    }
                }
                // Reached only when the second attempt has succeeded, because the first success
                // already returned.
                return retInstance;
            }
        }
    }
}
