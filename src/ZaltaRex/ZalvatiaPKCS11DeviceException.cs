/*
 * An exception for PKCS#11 device failures that can carry a string error code along with the
 * message and inner exception. It also holds shared message texts that callers can pass as the
 * message.
 */
using System;

namespace ZaltaRex
{
    /// <summary>
    /// 電子入札システム PKCS#11デバイス例外
    /// </summary>
    public class ZalvatiaPKCS11DeviceException : Exception
    {
        /// <summary>
        /// Set only by the three-argument constructor; the other constructors leave it null.
        /// </summary>
        private string errorCode;
        public string ErrorCode { get { return errorCode; } }

        public static readonly string ERROR_ENVIRONMENT_MESSAGE = "環境エラーが発生しました。";
        public static readonly string ERROR_GET_CERT_FAILED_MESSAGE = "証明書取得に失敗しました。";
        public static readonly string ERROR_SIGN_FAILED_MESSAGE = "署名に失敗しました。";
        public static readonly string ERROR_UNEXPECTED_MESSAGE = "実行エラーが発生しました。";
        public static readonly string ERROR_ICCARD_DEVICE_MESSAGE = "ICカードに接続できませんでした。";
        public static readonly string ERROR_ICCARD_LOCK_MESSAGE = "ICカードがロックされています。";
        public static readonly string ERROR_PIN_NOT_MESSAGE = "PIN番号が未入力です。";
        public static readonly string ERROR_PIN_INCORRECT_MESSAGE = "PIN番号が間違っています。";

        /// <summary>
        /// These are instance fields, not static ones, so reading them needs an exception object.
        /// They hold the "0" and "1" codes, but nothing in this class compares them with ErrorCode.
        /// </summary>
        public readonly String NO_ERROR = "0";
        public readonly String NO_ERROR_PIN_CANCEL = "1";

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ZalvatiaPKCS11DeviceException(String message) : base(message){}

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ZalvatiaPKCS11DeviceException(String message, Exception innerException) : base(message, innerException){}

        /// <summary>
        /// コンストラクタ
        /// </summary>
        protected ZalvatiaPKCS11DeviceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context){}

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ZalvatiaPKCS11DeviceException(String message, Exception innerException, String code) : base(message, innerException)
        {
            errorCode = code;
        }
    }
}
