/*
 * Checks a bidder's certificate through the native JPKIConfirm function and turns its numeric
 * result into a boolean or an exception. VerifyCertCVS overrides the base verifier: it runs the
 * base CheckValidity, pins the certificate's raw bytes and passes them to JPKIConfirm in a
 * length-and-pointer struct. It then maps the returned code: success gives true, while the
 * revoked, applied and hold codes give false. Client expiry and not-yet-valid codes and HTTP-range
 * codes get dedicated exceptions, and everything else becomes EbCertificateIOException. GetMessage
 * and GetHttpErrMessage build the bracketed exception texts, the former from the generated
 * Resources table keyed by enum name.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using jp.or.telredor.ebidfw.common.exception;
using System.Runtime.InteropServices;
using BrilaNia.Properties;
using System.IO;

namespace BrilaNia
{
    /// <summary>
    /// 証明書検証のCVS処理を行うクラスです。
    /// VerifyCertメソッドの実装を行います。
    /// </summary>
    public class ZalvatiaJPKIVerifyCert : ZaltaRex.ZalvatiaVerifyCert
    {

        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly log4net.ILog logger = ZaltaRex.ZalvatiaWrapperLogger.GetLogger();


        /// <summary>
        ///　入札参加者が入札時に付与した署名及び証明書の検証を行います。
        /// </summary>
        /// <param name="argCert">入札参加者が入札時に付与した署名及び証明書の検証用証明書</param>
        /// <returns>VerifyCertメソッドの戻り値（正当な認可証明書：true、不当な認可証明書：false）</returns>
        protected override bool VerifyCertCVS(X509Certificate2 argCert) {

            // The concatenation calls the certificate's ToString, so the log carries its text; a
            // null argCert logs as empty just before the null check below.
            logger.Debug("VerifyCertCVS() start. argCert=" + argCert);
            if (argCert == null)
            {
                throw new CertificateException("Certificate is null.");
            }

            // 戻り値 検証成功：true、検証失敗：false
            bool verifyResult = false;

            // 有効期限のチェック
            // 供給された証明書(argCert)が有効期限内であるか、入札システム側でチェックする。
            this.CheckValidity(argCert);

            // This starting value only satisfies definite assignment: any path that skips the
            // native call ends in the catch below, which throws.
            JPKIServiceAPI.JPKIConfirmReturn retvalue = JPKIServiceAPI.JPKIConfirmReturn.JPKI_CLIENT_UNKNOWN_CARD;

            try
            {
                // The unsafe block is required because the struct holds a raw byte pointer, so the
                // project must be compiled with unsafe code allowed.
                unsafe
                {
                    JPKIServiceAPI.JPKI_CertBinaryData certificatedata = new JPKIServiceAPI.JPKI_CertBinaryData();

                    byte[] certificateBinaries = argCert.GetRawCertData();
                    // len tells the native side how many bytes to read through data.
                    // Convert.ToUInt32 cannot fail here because an array length is never negative.
                    certificatedata.len = Convert.ToUInt32(certificateBinaries.Length);

                    // fixed pins the array so the garbage collector cannot move it while native
                    // code reads through the pointer, which must not be used after this block. An
                    // empty array makes &certificateBinaries[0] throw IndexOutOfRangeException,
                    // which the catch below wraps.
                    fixed (byte* tmpDp = &certificateBinaries[0])
                    {
                        certificatedata.data = tmpDp;
                        logger.Debug("JPKIServiceAPI.JPKIConfirm call.");
                        // The struct is passed by reference, so the DLL receives the address of
                        // this local copy with len and data set above.
                        retvalue = JPKIServiceAPI.JPKIConfirmCall(ref certificatedata);
                        logger.Debug("JPKIServiceAPI.JPKIConfirm returned.(" + retvalue + ")");
                    }
                }
            } catch (Exception ex) {
                // Any failure in this stage, for example DllNotFoundException when
                // JPKIServiceAPI.dll cannot be loaded, reaches callers only as
                // CertificateException.
                throw new CertificateException(ex);
            }

            // Example: 200 returns true, 607 returns false, 404 throws FileNotFoundException with
            // the HTTP text, and 612 throws EbCertificateIOException with the
            // JPKI_SERVER_OTHER_ERROR text.
            switch (retvalue) {
                case JPKIServiceAPI.JPKIConfirmReturn.JPKI_CONFIRM_OK://検証成功
                    logger.Debug("検証成功");
                    verifyResult = true;//正当な証明書
                    break;
                // These three codes report the certificate's status rather than a processing
                // error, so they yield false instead of an exception.
                case JPKIServiceAPI.JPKIConfirmReturn.JPKI_SERVER_REVOKED_ERROR://検証失敗
                case JPKIServiceAPI.JPKIConfirmReturn.JPKI_SERVER_APPLYED_ERROR://申請中
                case JPKIServiceAPI.JPKIConfirmReturn.JPKI_SERVER_HOLD_ERROR://一時保留
                    verifyResult = false;//不当な証明書
                    break;
                case JPKIServiceAPI.JPKIConfirmReturn.JPKI_CLIENT_EXPIRED_ERROR://有効期限
                    // The enum name doubles as the resource key, so code 708 looks up the
                    // JPKI_CLIENT_EXPIRED_ERROR entry.
                    throw new CertificateExpiredException(GetMessage((int)retvalue, retvalue.ToString()));
                case JPKIServiceAPI.JPKIConfirmReturn.JPKI_CLIENT_NOT_YET_VALID://有効期限
                    throw new CertificateNotYetValidException(GetMessage((int)retvalue, retvalue.ToString()));
                default:
                    // Codes 100 to 500 are treated as HTTP statuses. Code 200 never arrives here
                    // because the first case takes it, and no other enum member falls in this
                    // range.
                    if (100 <= (int)retvalue && (int)retvalue <= 500){
                        throw new FileNotFoundException(GetHttpErrMessage((int)retvalue));
                    }
                    // Every remaining code, named or not, ends here. An undefined value such as
                    // 999 gives the key "999", and when no resource has that key the text is
                    // "[999][Unknown code]".
                    throw new EbCertificateIOException(GetMessage((int)retvalue, retvalue.ToString()));
                        //JPKI_SERVER_VERIFY_ERROR, 認可証明書の署名検証に失敗 （CVSでは不明） 
                        //JPKI_SERVER_EXPIRED_ERROR, 認可証明書の有効期限切れ
                        //JPKI_SERVER_DATA_ERROR, 認可証明書の形式エラー
                        //JPKI_SERVER_ISSUER_ERROR, 認可証明書の発行者エラー
                        //JPKI_SERVER_VALIDITY_ERROR, 認可証明書の有効性確認エラー
                        //JPKI_SERVER_OCSP_ERROR, OCSP応答がエラーを示しました
                        //JPKI_SERVER_DB_ERROR, サーバのＤＢアクセスに失敗
                        //JPKI_SERVER_PW_LOCK_ERROR, PINがロックされた
                        //JPKI_SERVER_JAM_ERROR, リトライ可能な通信エラー
                        //JPKI_SERVER_OTHER_ERROR, その他のサーバサイドのエラー
                        //JPKI_CLIENT_LOGIN_CANCEL, ログインがキャンセルされた
                        //JPKI_CLIENT_NOMEMORY, メモリ不足
                        //JPKI_CLIENT_UNEXPECTED_ERR, 署名生成途中でカードの取り外しなど予期せぬエラー
                        //JPKI_CLIENT_ICCARD_BLOCKED, ICカードがブロック状態になった
                        //JPKI_CLIENT_ICCARD_NOT_READY, ICカードリーダーにカードが順挿入されていない
                        //JPKI_CLIENT_FALSE_DECODE_CERT, 証明書が壊れている
                        //JPKI_CLIENT_ONLINE_TIME, オンライン接続時間切れ
                        //JPKI_CLIENT_HTTP_NOT_ACCESS, HTTPアクセスエラー
                        //JPKI_SERVER_CERT_UNMATCH_ERROR, 本人の認可証明書でない
            }
            // Reached only for the success code and the three status codes, because every other
            // code has thrown above.
            logger.Debug("VerifyCertCVS() finish.");
            return verifyResult;
        }

        /// <summary>
        /// JPKIDLLから返される値に対応するメッセージを取得して返却します。
        /// </summary>
        /// <param name="code">JPKIDLLから返される値</param>
        /// <param name="msgKey">メッセージ取得キー</param>
        /// <returns>メッセージ内容</returns>
        protected override String GetMessage(int code, String msgKey)
        {
            // GetString without a culture argument looks up strings for the thread's current UI
            // culture, not for the Resources.Culture override.
            System.Resources.ResourceManager resManager = Resources.ResourceManager;
            StringBuilder buf = new StringBuilder("[" + code + "]");
            string message = resManager.GetString(msgKey);
            // A missing key returns null and an empty entry returns an empty string; both are
            // replaced by the fallback text.
            if (string.IsNullOrEmpty(message)) message = "Unknown code";
            buf.Append("[");
            buf.Append(message);
            buf.Append("]");
            // Example: code 606 with key JPKI_SERVER_OCSP_ERROR gives "[606][" followed by that
            // entry's text and "]".
            return buf.ToString();
        }

        /// <summary>
        /// JPKIDLLから返される値に対応するメッセージを取得して返却します。
        /// </summary>
        /// <param name="code">JPKIDLLから返される値</param>
        /// <returns>メッセージ内容</returns>
        protected String GetHttpErrMessage(int code)
        {
            // Example: code 404 yields "[HTTP通信エラー（HTTPステータスコード:404）]". Unlike GetMessage, this
            // method makes no resource lookup.
            StringBuilder buf = new StringBuilder("[HTTP通信エラー（HTTPステータスコード:");
            buf.Append(code);
            buf.Append("）]");
            return buf.ToString();
        }

    }

    /// <summary>
    /// JPKIServiceAPIのC#公開用クラス
    /// </summary>
    public class JPKIServiceAPI
   {
        /// <summary>
        /// JPKI_CertBinaryData構造体
        /// </summary>
        public struct JPKI_CertBinaryData
        {
            /// <summary>
            /// バイナリサイズ
            /// </summary>
            public uint len;
            /// <summary>
            /// バイナリデータ
            /// </summary>
            unsafe public byte* data;
        }

        /// <summary>
        /// JPKIConfirm関数の戻り値
        /// </summary>
        public enum JPKIConfirmReturn : int
        {
            /// <summary>
            /// 成功
            /// </summary>
            JPKI_CONFIRM_OK = 200,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_VERIFY_ERROR = 600,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_APPLY_ERROR = 601,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_EXPIRED_ERROR = 602,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_DATA_ERROR = 603,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_ISSUER_ERROR = 604,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_VALIDITY_ERROR = 605,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_OCSP_ERROR = 606,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_REVOKED_ERROR = 607,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_APPLYED_ERROR = 608,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_DB_ERROR = 609,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_PW_LOCK_ERROR = 610,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_JAM_ERROR = 611,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_OTHER_ERROR = 612,
            /// <summary>
            /// サーバ
            /// </summary>
            JPKI_SERVER_HOLD_ERROR = 613,

            /// <summary>
            /// サーバ CVSの場合、他の参加者の証明書が渡された場合、
            /// OCSP応答時に不明な証明書として応答MSG受領し、返される結果と思われる。
            /// </summary>
            JPKI_SERVER_CERT_UNMATCH_ERROR = 622,  

            /// <summary>
            /// クライアント
            /// </summary>
            JPKI_CLIENT_LOGIN_CANCEL = 700,
            /// <summary>
            /// クライアント
            /// </summary>
            JPKI_CLIENT_NOMEMORY = 701,
            /// <summary>
            /// クライアント
            /// </summary>
            JPKI_CLIENT_UNEXPECTED_ERR = 702,
            /// <summary>
            /// クライアント
            /// </summary>
            JPKI_CLIENT_ICCARD_BLOCKED = 703,
            /// <summary>
            /// クライアント
            /// </summary>
            JPKI_CLIENT_ICCARD_NOT_READY = 704,
            /// <summary>
            /// クライアント
            /// </summary>
            JPKI_CLIENT_FALSE_DECODE_CERT = 705,
            /// <summary>
            /// クライアント
            /// </summary>
            JPKI_CLIENT_ONLINE_TIME = 706,
            /// <summary>
            /// クライアント
            /// </summary>
            JPKI_CLIENT_HTTP_NOT_ACCESS = 707,
            /// <summary>
            /// クライアント
            /// 有効期限切れ
            /// </summary>
            JPKI_CLIENT_EXPIRED_ERROR = 708,
            /// <summary>
            /// クライアント
            /// まだ有効になっていない
            /// </summary>
            JPKI_CLIENT_NOT_YET_VALID = 709,
            /// <summary>
            /// クライアント
            /// 不明なカードの識別番号
            /// </summary>
            JPKI_CLIENT_UNKNOWN_CARD = 710
        }

        /// <summary>
        /// JPKIConfirm
        /// </summary>
        /// <param name="certData">
        /// 署名されたバイナリデータ(JPKI_CertBinaryData構造体)
        /// </param>
        /// <returns>JPKIConfirmの戻り値</returns>
        [DllImport("JPKIServiceAPI.dll", EntryPoint = "JPKIConfirm", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern JPKIConfirmReturn JPKIConfirm(ref JPKI_CertBinaryData certData);

        /// <summary>
        /// JPKIConfirmを呼び出します。
        /// </summary>
        /// <param name="certData">証明書情報</param>
        /// <returns>JPKIConfirmメソッドの戻り値</returns>
        public static JPKIConfirmReturn JPKIConfirmCall(ref JPKI_CertBinaryData certData)
        {
            // This is the public entry to the private extern. The enum is int-sized, so the native
            // int return maps straight onto JPKIConfirmReturn, and a value with no named member
            // still comes through as its number.
            return JPKIConfirm(ref certData);
        }
    }
}
