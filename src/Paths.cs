using System;
using System.IO;

namespace SkpFastViewer2
{
    /// <summary>
    /// All version-related strings, ports, and paths used by the desktop host.
    /// </summary>
    internal static class Paths
    {
        // --- Ports (must not collide with desktop-chrome) ---------------------
        public const string Host = "127.0.0.1";
        /// <summary>
        /// AppUrl and AppUrlPrefix repeat Host and HttpPort as literals, so changing the port means
        /// editing those strings as well.
        /// </summary>
        public const int HttpPort = 36531;
        public const int CtrlPort = 36532;

        public const string AppUrl = "http://127.0.0.1:36531";
        public const string AppUrlPrefix = "http://127.0.0.1:36531/";

        // --- Singleton ---------------------------------------------------------
        public const string MutexName = "Local\\SkpFastViewer2Arctic_WV2_Shared_0A2F";

        // --- WebView2 user data folder (must NOT collide with desktop-chrome) --
        public const string UserDataRootName = "SkpFastViewer2ArcticWV2";

        // --- Version -----------------------------------------------------------
        public const string Version = "0.7.1";
        public const string Title = "全能模型查看器";

        // --- Local resources -------------------------------------------------

        public static string BaseDir
        {
            // WebRoot and Su8PackDir resolve against the install directory, not the process
            // working directory.
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string WebRoot
        {
            get { return Path.Combine(BaseDir, "web"); }
        }

        /// <summary>
        /// WebView2 user data folder. Default is %LOCALAPPDATA%\SkpFastViewer2ArcticWV2.
        /// Can be overridden with env var SKP_USERDATA (for tests/portable runs).
        /// </summary>
        public static string UserDataRoot
        {
            get
            {
                // Any non-empty SKP_USERDATA replaces the whole root, so EBWebView and the su8
                // marker file move with it.
                var env = Environment.GetEnvironmentVariable("SKP_USERDATA");
                if (!string.IsNullOrEmpty(env))
                    return env;
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, UserDataRootName);
            }
        }

        public static string UserDataFolder
        {
            get { return Path.Combine(UserDataRoot, "EBWebView"); }
        }

        // --- SU2026 optional pack ---------------------------------------------

        public static string Su8PackDir
        {
            get { return Path.Combine(BaseDir, "su8-pack"); }
        }

        /// <summary>
        /// The marker lives under the per-user data root, while the pack itself lives under the
        /// install directory. Enabling is per user, and the pack is shared.
        /// </summary>
        public static string Su8MarkerFile
        {
            get { return Path.Combine(UserDataRoot, "su8-pack-enabled"); }
        }

        public static string Su8CacheDir
        {
            // Uploads and conversion outputs go under the temp folder, not the user data root.
            get { return Path.Combine(Path.GetTempPath(), "SkpFastViewer2Arctic", "SU8"); }
        }
    }
}
