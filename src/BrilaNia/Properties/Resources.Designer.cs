namespace BrilaNia.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に ResGen を
    // 実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BrilaNia.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   このリソース クラスを使用して、すべてのリソース検索に対する現在のスレッドの CurrentUICulture
        ///   プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   JPKI_CLIENT_EXPIRED_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_CLIENT_EXPIRED_ERROR {
            get {
                return ResourceManager.GetString("JPKI_CLIENT_EXPIRED_ERROR", resourceCulture);
            }
        }

        /// <summary>
        ///   JPKI_CLIENT_FALSE_DECODE_CERT に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_CLIENT_FALSE_DECODE_CERT {
            get {
                return ResourceManager.GetString("JPKI_CLIENT_FALSE_DECODE_CERT", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_CLIENT_HTTP_NOT_ACCESS に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_CLIENT_HTTP_NOT_ACCESS {
            get {
                return ResourceManager.GetString("JPKI_CLIENT_HTTP_NOT_ACCESS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_CLIENT_ICCARD_BLOCKED に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_CLIENT_ICCARD_BLOCKED {
            get {
                return ResourceManager.GetString("JPKI_CLIENT_ICCARD_BLOCKED", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_CLIENT_ICCARD_NOT_READY に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_CLIENT_ICCARD_NOT_READY {
            get {
                return ResourceManager.GetString("JPKI_CLIENT_ICCARD_NOT_READY", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_CLIENT_LOGIN_CANCEL に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_CLIENT_LOGIN_CANCEL {
            get {
                return ResourceManager.GetString("JPKI_CLIENT_LOGIN_CANCEL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_CLIENT_NOMEMORY に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_CLIENT_NOMEMORY {
            get {
                return ResourceManager.GetString("JPKI_CLIENT_NOMEMORY", resourceCulture);
            }
        }

        /// <summary>
        ///   JPKI_CLIENT_NOT_YET_VALID に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_CLIENT_NOT_YET_VALID {
            get {
                return ResourceManager.GetString("JPKI_CLIENT_NOT_YET_VALID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_CLIENT_ONLINE_TIME に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_CLIENT_ONLINE_TIME {
            get {
                return ResourceManager.GetString("JPKI_CLIENT_ONLINE_TIME", resourceCulture);
            }
        }

        /// <summary>
        ///   JPKI_CLIENT_UNEXPECTED_ERR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_CLIENT_UNEXPECTED_ERR {
            get {
                return ResourceManager.GetString("JPKI_CLIENT_UNEXPECTED_ERR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_CVS_CERTSTATUS_OF_OCSP_RESPONSE_IS_UNKNOWN に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_CVS_CERTSTATUS_OF_OCSP_RESPONSE_IS_UNKNOWN {
            get {
                return ResourceManager.GetString("JPKI_CVS_CERTSTATUS_OF_OCSP_RESPONSE_IS_UNKNOWN", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_SERVER_APPLY_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_APPLY_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_APPLY_ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_SERVER_APPLYED_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_APPLYED_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_APPLYED_ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_SERVER_CERT_UNMATCH_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_CERT_UNMATCH_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_CERT_UNMATCH_ERROR", resourceCulture);
            }
        } 

        /// <summary>
        ///   JPKI_SERVER_DATA_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_DATA_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_DATA_ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_SERVER_DB_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_DB_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_DB_ERROR", resourceCulture);
            }
        }

        /// <summary>
        ///   JPKI_SERVER_EXPIRED_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_EXPIRED_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_EXPIRED_ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_SERVER_HOLD_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_HOLD_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_HOLD_ERROR", resourceCulture);
            }
        }

        /// <summary>
        ///   JPKI_SERVER_ISSUER_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_ISSUER_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_ISSUER_ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_SERVER_JAM_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_JAM_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_JAM_ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_SERVER_OCSP_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_OCSP_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_OCSP_ERROR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   JPKI_SERVER_OTHER_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_OTHER_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_OTHER_ERROR", resourceCulture);
            }
        }

        /// <summary>
        ///   JPKI_SERVER_REVOKED_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_REVOKED_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_REVOKED_ERROR", resourceCulture);
            }
        }

        /// <summary>
        ///   JPKI_SERVER_VALIDITY_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_VALIDITY_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_VALIDITY_ERROR", resourceCulture);
            }
        }

        /// <summary>
        ///   JPKI_SERVER_VERIFY_ERROR に類似した型の、ローカライズされた文字列を検索します。
        /// </summary>
        internal static string JPKI_SERVER_VERIFY_ERROR {
            get {
                return ResourceManager.GetString("JPKI_SERVER_VERIFY_ERROR", resourceCulture);
            }
        }
    }
}
