/*
 * Creates a dedicated log4net repository once, in the static constructor, and hands out a named
 * logger from it, so this assembly's logging is configured apart from the host's default
 * repository. Settings come from Log4net.config beside the assembly, when that file exists.
 */
using log4net;
using log4net.Config;
using log4net.Core;
using log4net.Repository;
using System;
using System.IO;

namespace ZaltaRex
{
    /// <summary>
    /// Log4Netロガーのラッパークラスです。
    /// このクラスを介してLog4Netを実行します。
    /// </summary>
    public class ZalvatiaWrapperLogger
    {
        /// <summary>
        /// このアセンブリで使用するリポジトリ名
        /// </summary>
        private static readonly string LOGGING_REPOSITORY_NAME;

        /// <summary>
        /// このアセンブリで使用するロガー名
        /// </summary>
        private static readonly string LOGGER_NAME;

        /// <summary>
        /// このアセンブリ専用のリポジトリ
        /// </summary>
        private static ILoggerRepository repository;

        /// <summary>
        /// イメージロード時のリポジトリの初期化
        /// </summary>
        static ZalvatiaWrapperLogger()
        {
            LOGGING_REPOSITORY_NAME = "ZalvatiaWrapperRepository";
            LOGGER_NAME = "ZalvatiaWrapper";

            repository = null;

            if (repository == null)
            {
                try
                {
                    // リポジトリの作成
                    repository = LogManager.CreateRepository(LOGGING_REPOSITORY_NAME);

                    // ZalvatiaWrapper.dllのあるフォルダに存在する
                    // log4netが未設定である場合はConfigファイルを読む
                    if (!repository.Configured)
                    {
                        // このパスを記録
                        string location = Path.GetDirectoryName(typeof(ZalvatiaWrapperLogger).Assembly.Location);
                        // The assembly folder is published as a process environment variable
                        // before the configuration is read.
                        Environment.SetEnvironmentVariable("ZalvatiaWrapperLocation", location);

                        FileInfo file = new FileInfo(Path.Combine(location, "Log4net.config"));
                        if (file.Exists)
                        {
                            // ConfigureAndWatch also reapplies the settings whenever the file
                            // changes.
                            XmlConfigurator.ConfigureAndWatch(repository, file);
                        }
                    }
                }
                catch (LogException)
                {
                    // 初期化エラーは無視する
                }
            }
        }

        /// <summary>
        /// ロガーを取得します
        /// </summary>
        public static ILog GetLogger()
        {
            // Each call asks for the same-named logger in the dedicated repository.
            return LogManager.GetLogger(LOGGING_REPOSITORY_NAME, LOGGER_NAME);
        }
    }
}
