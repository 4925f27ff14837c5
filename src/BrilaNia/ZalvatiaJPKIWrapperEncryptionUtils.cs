/*
 * Makes the base wrapper engine use a JPKI provider for its card work, set once in the
 * constructor.
 */
namespace BrilaNia
{
    /// <summary>
    /// JPKIカードを利用する暗号エンジンラッパーです。
    /// クライアントが読み込むクラスです。
    /// </summary>
    public class ZalvatiaJPKIWrapperEncryptionUtils : ZaltaRex.ZalvatiaWrapperEncryptionUtils
    {
        /// <summary>
        /// コンストラクタ。JPKI証明書の処理を行うプロバイダを設定します。
        /// </summary>
        public ZalvatiaJPKIWrapperEncryptionUtils()
        {
            provider = new ZalvatiaJPKIProvider();
        }
    }
}
