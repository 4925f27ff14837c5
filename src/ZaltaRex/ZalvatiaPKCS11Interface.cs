/*
 * Signs data and reads the user certificate from a PKCS#11 token through the low-level
 * Pkcs11Interop API. A subclass first calls GetPkcs11Library, which reads a key=value settings
 * file, picks a module path and hands it to Init. Init loads and initializes that module into one
 * static library handle that every instance shares. Login then opens a session on the first slot
 * and keeps the session handle and a logged-in flag per instance. Sign and GetCertificate search
 * objects in that session, so they depend on a successful Login. Logout closes the session and
 * finalizes the module.
 */
using jp.or.telredor.ebidfw.common.exception;
using log4net;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.LowLevelAPI41;
using Pkcs11 = Net.Pkcs11Interop.LowLevelAPI41.Pkcs11Library;
using System;
using System.IO;
using System.Text;

namespace ZaltaRex
{
    /// <summary>
    /// ZALVATIA-PKCS#11共通インターフェイス
    /// </summary>
    public abstract class ZalvatiaPKCS11Interface
    {
        /// <summary>
        /// デフォルト設定情報ファイルパス
        /// (32bitJava実行時)
        /// </summary>
        private static readonly string DEFAULT_DAT_PATH = "C:/Program Files/Common Files/e-gov_app/load_path/default.dat";

        /// <summary>
        /// デフォルト設定情報ファイルパス
        /// (64bitJava実行時)
        /// </summary>
        private static readonly string DEFAULT_DAT_PATH_X86 = "C:/Program Files (x86)/Common Files/e-gov_app/load_path/default.dat";

        /// <summary>
        /// 参照ライブラリを所有する企業を指定するID
        /// </summary>
        private static readonly string COMPANY_ID = "JPKI_Appli-01";

        /// <summary>
        /// PKCS#11I・F
        /// </summary>
        private static Pkcs11 pkcs11 = null;

        /// <summary>
        /// ロガー
        /// </summary>
        private static readonly ILog logger = ZalvatiaWrapperLogger.GetLogger();

        /// <summary>
        /// SHA-1ヘッダ
        /// </summary>
        private byte[] DIGEST_SHA1_HEADER = new byte[] {
            0x30,
            0x21,
            0x30,
            0x09,
            0x06,
            0x05,
            0x2B,
            0x0E,
            0x03,
            0x02,
            0x1A,
            0x05,
            0x00,
            0x04,
            0x14
        };

        /// <summary>
        /// SHA-256ヘッダ
        /// </summary>
        private byte[] DIGEST_SHA2_HEADER = new byte[] {
            0x30,
            0x31,
            0x30,
            0x0D,
            0x06,
            0x09,
            0x60,
            0x86,
            0x48,
            0x01,
            0x65,
            0x03,
            0x04,
            0x02,
            0x01,
            0x05,
            0x00,
            0x04,
            0x20
        };

        /// <summary>
        /// ログインされているか
        /// </summary>
        private bool isLogin = false;

        /// <summary>
        /// セッション(共通処理)
        /// </summary>
        private uint session = 0;

        /// <summary>
        /// 初期化処理(共通処理)
        /// </summary>
        /// <param name="argDllName">ライブラリ名</param>
        protected static void Init(string argDllName)
        {
            try
            {
                // Loads the module at the given path. The instance is static, so every subclass
                // instance shares this one loaded module, and a later Init replaces it and releases
                // the one it replaced once the new one is loaded.
                Pkcs11 previous = pkcs11;
                // If loading the new module throws, the field still holds the previous module and
                // nothing is disposed.
                pkcs11 = new Pkcs11(argDllName, false);
                if (previous != null)
                {
                    previous.Dispose();
                }

                CK_C_INITIALIZE_ARGS _InitArgs = new CK_C_INITIALIZE_ARGS();
                // CKF_OS_LOCKING_OK lets the module use native operating-system locking when it is
                // called from several threads.
                _InitArgs.Flags = CKF.CKF_OS_LOCKING_OK;

                CKR _rv = pkcs11.C_Initialize(_InitArgs);

                // CKR_CRYPTOKI_ALREADY_INITIALIZED is accepted, so initializing a module that is
                // already initialized in this process is not treated as an error.
                if (_rv != CKR.CKR_OK
                    && _rv != CKR.CKR_CRYPTOKI_ALREADY_INITIALIZED)
                {
                    throw new ZalvatiaPKCS11DeviceException(ZalvatiaPKCS11DeviceException.ERROR_ENVIRONMENT_MESSAGE);
                }
            }
            catch (Exception e)
            {
                // Every failure in the try block leaves as a ZalvatiaPKCS11DeviceException with
                // the environment message, including load errors from the Pkcs11 constructor.
                throw new ZalvatiaPKCS11DeviceException(ZalvatiaPKCS11DeviceException.ERROR_ENVIRONMENT_MESSAGE, e);
            }
        }

        /// <summary>
        /// 電子署名関連処理で使用する参照ライブラリファイルを
        /// eGovの「参照ライブラリ管理設定ファイル」から指定した
        /// キーで取得する。
        /// </summary>
        /// <param name="pathKey">キー(通常)</param>
        /// <param name="path64Key">キー(64bitOS用)</param>
        protected static void GetPkcs11Library(bool x86Flg, string pathKey, string path64Key)
        {
            // An empty string means the key was not found. Each matching line overwrites the
            // earlier value, so the last occurrence of a key in the file wins.
            string pkcs11Path = "";
            string pkcs11Path64 = "";
            string name = "";
            bool libraryFlg = false;

            try
            {
                string datPath;

                // A true flag selects the "Program Files (x86)" location, and false selects
                // "Program Files".
                if (x86Flg)
                {
                    // 32でJava実行
                    datPath = DEFAULT_DAT_PATH_X86;
                }
                else
                {
                    // 64bitでJava実行
                    datPath = DEFAULT_DAT_PATH;
                }

                if (File.Exists(datPath))
                {
                    // The file is decoded with code page 932. Each line is tested against all
                    // three prefixes independently. Because "=" is part of each prefix, a key
                    // "Lib" does not match a line "Lib64=...": the line "Lib=C:\m.dll" yields
                    // "C:\m.dll".
                    foreach (string line in File.ReadLines(datPath, Encoding.GetEncoding(932)))
                    {
                        // 会社IDの取得
                        if (line.StartsWith("name="))
                        {
                            name = line.Substring("name=".Length);
                            // The match is exact and case-sensitive. Once any name= line matches,
                            // libraryFlg stays true even if a later name= line differs.
                            if (name.Equals(COMPANY_ID))
                            {
                                libraryFlg = true;
                            }
                        }

                        // 64BitPKCS#11のモジュールファイルの取得
                        if (line.StartsWith(path64Key + "="))
                        {
                            pkcs11Path64 = line.Substring((path64Key + "=").Length);
                            logger.Debug(path64Key + "=" + pkcs11Path64);
                        }

                        // PKCS#11のモジュールファイルの取得
                        if (line.StartsWith(pathKey + "="))
                        {
                            pkcs11Path = line.Substring((pathKey + "=").Length);
                            logger.Debug(pathKey + "=" + pkcs11Path);
                        }
                    }
                }
                else
                {
                    // A missing settings file is reported with the same environment error as a
                    // failed load.
                    throw new ZalvatiaPKCS11DeviceException(ZalvatiaPKCS11DeviceException.ERROR_ENVIRONMENT_MESSAGE);
                }
            }
            catch (IOException ioe)
            {
                // Only I/O and security exceptions from reading the file are wrapped here. Other
                // exception types propagate as they are.
                throw new ZalvatiaPKCS11DeviceException(ZalvatiaPKCS11DeviceException.ERROR_ENVIRONMENT_MESSAGE, ioe);
            }
            catch (System.Security.SecurityException se)
            {
                throw new ZalvatiaPKCS11DeviceException(ZalvatiaPKCS11DeviceException.ERROR_ENVIRONMENT_MESSAGE, se);
            }

            // The company ID must appear in the file. Without it, the method fails even when both
            // module paths were read.
            if (libraryFlg)
            {
                // The 64-bit module is tried first, and the plain path is the fallback.
                if (!string.IsNullOrEmpty(pkcs11Path64))
                {
                    // 64bit用PKCS#11モジュールで読み込み
                    try
                    {
                        Init(pkcs11Path64);
                        // Returning here skips the fallback once the 64-bit module has
                        // initialized.
                        return;
                    }
                    catch (ZalvatiaPKCS11DeviceException eobe)
                    {
                        // PKCS#11Path取得できていない場合はエラーをスローする
                        if (string.IsNullOrEmpty(pkcs11Path))
                        {
                            // With no plain path to fall back to, the 64-bit load error is the one
                            // reported.
                            throw eobe;
                        }
                    }
                }

                // Reached when the 64-bit path is empty or its Init failed. Both paths empty ends
                // in the environment exception below.
                if (libraryFlg && !string.IsNullOrEmpty(pkcs11Path))
                {
                    // 64bit用でエラー or 64bitPath取得不可の場合は
                    // 32bit用モジュールで読込
                    try
                    {
                        Init(pkcs11Path);
                    }
                    catch (ZalvatiaPKCS11DeviceException eobe)
                    {
                        // 64bitエラー、32bit読み込みエラーの場合は
                        // 32bitモジュールリードのエラーをスローする
                        throw eobe;
                    }
                }
                else
                {
                    // Path取得出来ていない場合
                    throw new ZalvatiaPKCS11DeviceException(ZalvatiaPKCS11DeviceException.ERROR_ENVIRONMENT_MESSAGE);
                }
            }
            else
            {
                // The company ID was never matched.
                throw new ZalvatiaPKCS11DeviceException(ZalvatiaPKCS11DeviceException.ERROR_ENVIRONMENT_MESSAGE);
            }
        }

        /// <summary>
        /// ZalvatiaPKCS11Interfaceにログイン(共通処理)
        /// </summary>
        /// <param name="argPin">PIN</param>
        public void Login(string argPin)
        {
            // Repeated calls are no-ops while logged in, and argPin is then ignored.
            if (isLogin)
            {
                return;
            }

            CKR rv = CKR.CKR_OK;

            // スロット数の取得
            uint slotCount = 0;
            // Passing a null list makes the call return only the slot count. The second call fills
            // an array of that size and may update the count.
            rv = pkcs11.C_GetSlotList(false, null, ref slotCount);
            if (rv != CKR.CKR_OK)
            {
                logger.Debug("スロット一覧の取得に失敗(" + rv + ").");
                throw new EbEncryptionDeviceException("スロット一覧の取得に失敗(" + rv + ").");
            }

            // スロットが無い場合はエラーを表示する
            if (slotCount == 0)
            {
                logger.Debug("スロットが見つからない.");
                throw new EbEncryptionDeviceException("スロットが見つからない.");
            }

            // スロット情報の取得
            uint[] slotIds = new uint[slotCount];
            rv = pkcs11.C_GetSlotList(false, slotIds, ref slotCount);

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("スロット一覧の取得に失敗(" + rv + ").");
                throw new EbEncryptionDeviceException("スロット一覧の取得に失敗(" + rv + ").");
            }

            // Only the first slot is used, even when several slots are reported.
            uint slotId = slotIds[0];
            CK_SLOT_INFO slotInfo = new CK_SLOT_INFO();
            rv = pkcs11.C_GetSlotInfo(slotId, ref slotInfo);

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("スロット情報の取得に失敗(" + rv + ").");
                throw new EbEncryptionDeviceException("スロット情報の取得に失敗(" + rv + ").");
            }

            // Only a removable slot with no token present is rejected here. A non-removable slot
            // passes this check regardless of the token-present flag.
            if ((slotInfo.Flags & CKF.CKF_REMOVABLE_DEVICE) != 0
                && (slotInfo.Flags & CKF.CKF_TOKEN_PRESENT) == 0)
            {
                logger.Debug("ICカード未挿入.");
                throw new EbEncryptionDeviceException("ICカード未挿入.");
            }

            CK_TOKEN_INFO tokenInfo = new CK_TOKEN_INFO();
            rv = pkcs11.C_GetTokenInfo(slotId, ref tokenInfo);

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("トークン情報の取得に失敗(" + rv + ").");
                throw new EbEncryptionDeviceException("トークン情報の取得失敗(" + rv + ").");
            }

            byte[] pin = null;
            uint pinLen = 0;

            // When the token has a protected authentication path, pin stays null with length 0 and
            // argPin is not sent. Otherwise argPin is sent as UTF-8 bytes.
            if ((tokenInfo.Flags & CKF.CKF_PROTECTED_AUTHENTICATION_PATH) == 0)
            {
                pin = ConvertUtils.Utf8StringToBytes(argPin);
                pinLen = Convert.ToUInt32(pin.Length);
            }

            // The session is opened as serial only, without CKF_RW_SESSION, so it is a read-only
            // session.
            rv = pkcs11.C_OpenSession(slotId, CKF.CKF_SERIAL_SESSION, IntPtr.Zero, IntPtr.Zero, ref session);

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("セッションオープン失敗(" + rv + ").");
                throw new EbEncryptionDeviceException("セッションオープン失敗(" + rv + ").");
            }

            // The session handle is written to the field before login. On failure, the session is
            // closed but the field keeps that handle, and isLogin stays false.
            rv = pkcs11.C_Login(session, CKU.CKU_USER, pin, pinLen);

            if (rv != CKR.CKR_OK)
            {
                // エラーの場合はセッションをクローズする
                pkcs11.C_CloseSession(session);

                logger.Debug("ログイン失敗(" + rv + ").");
                throw new EbEncryptionLoginFailedException("ログイン失敗(" + rv + ").");
            }
            else
            {
                logger.Debug("ログイン成功(" + rv + ").");

                // isLogin becomes true only here, after C_Login has succeeded.
                isLogin = true;
            }
        }

        /// <summary>
        /// ZalvatiaPKCS11Interfaceからログアウト(共通処理)
        /// </summary>
        public void Logout()
        {
            // The logout and session close happen only after a successful Login, but C_Finalize
            // runs on every call.
            if (isLogin)
            {
                pkcs11.C_Logout(session);
                pkcs11.C_CloseSession(session);
            }
            // The library handle is static, so this finalizes the module for every instance. Later
            // PKCS#11 calls need Init to run again.
            pkcs11.C_Finalize(IntPtr.Zero);

            session = 0;
            isLogin = false;
        }

        /// <summary>
        /// 署名(共通処理)
        /// </summary>
        /// <param name="argData">署名する値</param>
        /// <param name="argAlgorithm">署名アルゴリズム</param>
        /// <returns>署名済みの値</returns>
        public byte[] Sign(byte[] argData, string argAlgorithm)
        {
            // No isLogin check is made; this uses whatever session the last Login opened.
            CKR rv = CKR.CKR_OK;

            // 秘密鍵検索条件
            CK_ATTRIBUTE[] objectTemplate = new CK_ATTRIBUTE[] {
                CkaUtils.CreateAttribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                CkaUtils.CreateAttribute(CKA.CKA_TOKEN, true)
            };

            // 秘密鍵の検索
            rv = pkcs11.C_FindObjectsInit(session, objectTemplate, Convert.ToUInt32(objectTemplate.Length));

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("秘密鍵検索初期化処理失敗(" + rv + ").");
                throw new SignatureException("秘密鍵検索初期化処理失敗(" + rv + ").");
            }

            // Up to 100 private-key handles are collected, and only the first is used for signing.
            uint[] objectHandles = new uint[100];
            uint objectCount = 0;
            rv = pkcs11.C_FindObjects(session, objectHandles, 100, ref objectCount);

            // The search is finalized right after the single C_FindObjects call, before rv is
            // checked. This frees the session for the digest and sign operations that follow.
            pkcs11.C_FindObjectsFinal(session);

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("秘密鍵検索失敗(" + rv + ").");
                throw new SignatureException("秘密鍵検索失敗(" + rv + ").");
            }

            if (objectCount == 0)
            {
                logger.Debug("秘密鍵取得失敗.");
                // A token holding no private key object ends here.
                throw new InvalidKeyException();
            }

            uint keyHandle = objectHandles[0];

            CKM cmkAlgorithm;
            byte[] digestHeader = null;

            // ダイジェスト生成/署名のアルゴリズムの設定
            if ("SHA256withRSA".Equals(argAlgorithm))
            {
                // "PKCS#1署名(SHA-256)"
                cmkAlgorithm = CKM.CKM_SHA256;

                // SHA-256のヘッダー
                digestHeader = DIGEST_SHA2_HEADER;
            }
            else if ("SHA1withRSA".Equals(argAlgorithm))
            {
                // "PKCS#1署名(SHA-1)"
                cmkAlgorithm = CKM.CKM_SHA_1;

                // SHA-1のヘッダー
                digestHeader = DIGEST_SHA1_HEADER;
            }
            else
            {
                throw new NoSuchAlgorithmException("アルゴリズムが不正.");
            }

            // ダイジェスト生成
            CK_MECHANISM digestMechanism = CkmUtils.CreateMechanism(cmkAlgorithm);

            // The hash is computed by the token inside the session, not in managed code.
            rv = pkcs11.C_DigestInit(session, ref digestMechanism);

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("ダイジェスト生成初期化失敗(" + rv + ").");
                throw new SignatureException("ダイジェスト生成初期化失敗(" + rv + ").");
            }

            rv = pkcs11.C_DigestUpdate(session, argData, Convert.ToUInt32(argData.Length));

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("ダイジェスト生成失敗(" + rv + ").");
                throw new SignatureException("ダイジェスト生成失敗(" + rv + ").");
            }

            uint workDigestLength = 0;
            // A null buffer makes C_DigestFinal return only the required length, and the digest
            // operation stays active for the second call.
            rv = pkcs11.C_DigestFinal(session, null, ref workDigestLength);

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("ダイジェストサイズ取得失敗(" + rv + ").");
                throw new SignatureException("ダイジェストサイズ取得失敗(" + rv + ").");
            }

            byte[] workDigest = new byte[workDigestLength];

            rv = pkcs11.C_DigestFinal(session, workDigest, ref workDigestLength);

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("ダイジェスト取得失敗(" + rv + ").");
                throw new SignatureException("ダイジェスト取得失敗(" + rv + ").");
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("ダイジェストヘッダ:" + BitConverter.ToString(digestHeader));
                logger.Debug("ダイジェストワーク:" + BitConverter.ToString(workDigest));
            }

            int digestHeaderLength = digestHeader.Length;
            // For SHA-256 this is the 19 header bytes plus a 32-byte digest, giving 51 bytes. For
            // SHA-1 it is 15 + 20 = 35 bytes.
            uint digestLength = Convert.ToUInt32(digestHeaderLength + workDigestLength);
            byte[] digestValue = new byte[digestLength];

            Buffer.BlockCopy(digestHeader, 0, digestValue, 0, digestHeaderLength);
            // The result is the header bytes followed immediately by the digest bytes.
            Buffer.BlockCopy(workDigest, 0, digestValue, digestHeaderLength, Convert.ToInt32(workDigestLength));

            if (logger.IsDebugEnabled)
            {
                logger.Debug("ダイジェスト:" + BitConverter.ToString(digestValue));
            }

            // 署名生成
            CK_MECHANISM signMechanism = CkmUtils.CreateMechanism(CKM.CKM_RSA_PKCS);

            // CKM_RSA_PKCS pads and signs its input as given, without hashing. That is why the
            // header and digest are assembled beforehand.
            rv = pkcs11.C_SignInit(session, ref signMechanism, keyHandle);

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("署名処理初期化失敗(" + rv + ").");
                throw new SignatureException("署名処理初期化失敗(" + rv + ").");
            }

            uint signatureLength = 0;
            // This size query with a null output buffer leaves the sign operation active for the
            // call that follows.
            rv = pkcs11.C_Sign(session, digestValue, digestLength, null, ref signatureLength);

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("署名値サイズ取得失敗(" + rv + ").");
                throw new SignatureException("署名値サイズ取得失敗(" + rv + ").");
            }

            byte[] signature = new byte[signatureLength];
            rv = pkcs11.C_Sign(session, digestValue, digestLength, signature, ref signatureLength);

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("署名失敗(" + rv + ").");
                throw new SignatureException("署名失敗(" + rv + ").");
            }

            // The array is sized from the first length query, and the second call may report a
            // smaller signatureLength.
            return signature;
        }

        /// <summary>
        /// 認証局証明書取得(共通処理)
        /// </summary>
        /// <returns>DER符号化された証明書</returns>
        public byte[] GetCertificate()
        {
            // The search covers certificate objects stored on the token.
            CKR rv = CKR.CKR_OK;

            // 証明書条件
            CK_ATTRIBUTE[] objectTemplate = new CK_ATTRIBUTE[] {
                CkaUtils.CreateAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                CkaUtils.CreateAttribute(CKA.CKA_TOKEN, true)
            };

            // 証明書の検索
            rv = pkcs11.C_FindObjectsInit(session, objectTemplate, Convert.ToUInt32(objectTemplate.Length));

            if (rv != CKR.CKR_OK)
            {
                logger.Debug("証明書検索初期化処理失敗(" + rv + ").");
                throw new ZalvatiaPKCS11DeviceException("証明書検索初期化処理失敗(" + rv + ").");
            }

            uint[] objectHandles = new uint[100];
            uint objectCount = 0;
            rv = pkcs11.C_FindObjects(session, objectHandles, 100, ref objectCount);

            // Unlike in Sign, the search stays open while attributes are read. C_FindObjectsFinal
            // is therefore called on each exit path.
            if (rv != CKR.CKR_OK)
            {
                pkcs11.C_FindObjectsFinal(session);

                logger.Debug("証明書検索失敗(" + rv + ").");
                throw new ZalvatiaPKCS11DeviceException("証明書検索失敗(" + rv + ").");
            }

            if (objectCount == 0)
            {
                pkcs11.C_FindObjectsFinal(session);

                logger.Debug("証明書取得失敗.");
                throw new ZalvatiaPKCS11DeviceException("証明書取得失敗");
            }

            byte[] certificate = null;
            int cnt = 0;

            // Only the handles returned by the single C_FindObjects call are examined, so at most
            // 100.
            for (uint k = 0; k < objectCount; k++)
            {
                CK_ATTRIBUTE[] attributes = new CK_ATTRIBUTE[] {
                    CkaUtils.CreateAttribute(CKA.CKA_LABEL),
                    CkaUtils.CreateAttribute(CKA.CKA_VALUE)
                };
                // The attributes are created without buffers, so this first call only fills
                // valueLen for the label and the value.
                rv = pkcs11.C_GetAttributeValue(session, objectHandles[k], attributes, Convert.ToUInt32(attributes.Length));

                if (rv != CKR.CKR_OK)
                {
                    pkcs11.C_FindObjectsFinal(session);

                    logger.Debug("証明書取得失敗(" + rv + ").");
                    throw new ZalvatiaPKCS11DeviceException("証明書取得失敗(" + rv + ").");
                }

                // Unmanaged buffers are sized from the lengths just reported, and the second
                // C_GetAttributeValue call fills them.
                attributes[0].value = UnmanagedMemory.Allocate(Convert.ToInt32(attributes[0].valueLen));
                attributes[1].value = UnmanagedMemory.Allocate(Convert.ToInt32(attributes[1].valueLen));

                rv = pkcs11.C_GetAttributeValue(session, objectHandles[k], attributes, Convert.ToUInt32(attributes.Length));

                if (rv != CKR.CKR_OK)
                {
                    // Both buffers are released before throwing, so a failed read does not leak
                    // them.
                    UnmanagedMemory.Free(ref attributes[0].value);
                    UnmanagedMemory.Free(ref attributes[1].value);

                    pkcs11.C_FindObjectsFinal(session);

                    logger.Debug("証明書取得失敗(" + rv + ").");
                    throw new ZalvatiaPKCS11DeviceException("証明書取得失敗(" + rv + ").");
                }

                byte[] label = UnmanagedMemory.Read(attributes[0].value, Convert.ToInt32(attributes[0].valueLen));
                byte[] value = UnmanagedMemory.Read(attributes[1].value, Convert.ToInt32(attributes[1].valueLen));

                // Labels are decoded as ASCII, and one trailing NUL is stripped. For example,
                // "usercert\0" becomes "usercert", which matches the case-insensitive comparison
                // below.
                String str = Encoding.ASCII.GetString(label);

                // 最後の"\0"を取る
                if (str.EndsWith("\0"))
                {
                    str = str.Substring(0, (str.Length - 1));
                }

                if (string.Compare("USERCERT", str, true) == 0)
                {
                    // If several certificates carry the label, each match overwrites the previous
                    // one, so the last one found is returned. cnt only records whether any
                    // matched.
                    cnt++;
                    certificate = new byte[attributes[1].valueLen];
                    Buffer.BlockCopy(value, 0, certificate, 0, certificate.Length);
                }

                // Buffers are freed on every iteration, whether or not the label matched.
                UnmanagedMemory.Free(ref attributes[0].value);
                UnmanagedMemory.Free(ref attributes[1].value);
            }

            // Certificates were found, but none had the USERCERT label.
            if (cnt == 0)
            {
                pkcs11.C_FindObjectsFinal(session);

                logger.Debug("証明書取得失敗.");
                throw new ZalvatiaPKCS11DeviceException("証明書取得失敗");
            }

            pkcs11.C_FindObjectsFinal(session);

            return certificate;
        }
    }
}
