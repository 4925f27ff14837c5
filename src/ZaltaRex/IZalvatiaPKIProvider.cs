using System.Security.Cryptography.X509Certificates;

namespace ZaltaRex
{
    /// <summary>
    /// Implementations read the card certificate and sign with the card after a PIN login, and also
    /// check a certificate. The signing member is named "Sing" as declared.
    /// </summary>
    public interface IZalvatiaPKIProvider
    {

        /// <summary>
        /// 証明書の取得
        /// </summary>
        /// <param name="argPinNo">ICカードに設定されているPIN番号</param>
        /// <returns>ICカードから取得した証明書のバイナリデータ </returns>
        byte[] GetCertificate(string pinNo);

        /// <summary>
        /// 署名
        /// </summary>
        /// <param name="argData">署名対象データ</param>
        /// <param name="argPinNo">ICカードに設定されているPIN番号</param>
        /// <param name="argAlgorithm">署名アルゴリズム("SHA-1" か "SHA-256")</param>
        /// <returns>ICカードの署名機能から生成した署名データ</returns>
        byte[] Sing(byte[] argData, string pinNo, string argAlgorithm);

        /// <summary>
        /// 認証局へのアクセスを伴わない証明書のチェックを行います。
        /// </summary>
        /// <param name="argCert">入札参加者が入札時に付与した署名及び証明書の検証用証明書</param>
        /// <param name="argUrlPoint">失効リスト等を参照場所を記述した情報アクセスポイントに記述されたURLの格納された
        ///                      テキスト情報。（“；”区切りで複数格納されている） argCertの拡張情報に含まれるURL情報</param>
        /// <returns>検証結果（正当な認可証明書：true、不当な認可証明書：false）</returns>
        bool VerifyCert(X509Certificate2 argCert, string argUrlPoint);

    }
}
