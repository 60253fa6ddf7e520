/*
 * Manages an optional external converter that rewrites a .skp model into a new .skp file. The pack
 * counts as available when the converter exe exists, and as installed only when the per-user
 * marker file also exists; Install writes that marker. Convert requires the installed state, runs
 * the converter with a fresh output path in the cache directory, and returns that path only after
 * a zero exit code and an existing output file. StatusJson reports both flags as a small JSON
 * object.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace SkpFastViewer2
{
    /// <summary>
    /// The optional SU2026 pack: the converter su8-pack\skp2su8.exe beside the exe
    /// (`skp2su8.exe &lt;in.skp&gt; &lt;out.skp&gt;`), enabled per user by Paths.Su8MarkerFile.
    /// </summary>
    internal sealed class Su8Pack
    {
        /// <summary>
        /// Five minutes, that is 300000 ms.
        /// </summary>
        private const int ConvertTimeoutMs = 5 * 60 * 1000;

        private static string ConverterPath
        {
            get { return Path.Combine(Paths.Su8PackDir, "skp2su8.exe"); }
        }

        private static bool Available
        {
            get { return File.Exists(ConverterPath); }
        }

        private static bool Installed
        {
            get { return Available && File.Exists(Paths.Su8MarkerFile); }
        }

        public string StatusJson()
        {
            // With the converter present but no marker file, this gives
            // {"installed":false,"available":true}.
            return "{\"installed\":" + (Installed ? "true" : "false")
                + ",\"available\":" + (Available ? "true" : "false") + "}";
        }

        /// <summary>Null once the pack is enabled, else the reason.</summary>
        public string Install()
        {
            if (!Available) return "未找到 SU2026 扩展包（su8-pack\\skp2su8.exe）。";
            try
            {
                Directory.CreateDirectory(Paths.UserDataRoot);
                // The marker holds the version text, but Installed checks only that the file
                // exists.
                File.WriteAllText(Paths.Su8MarkerFile, Paths.Version);
                return null;
            }
            catch (Exception ex)
            {
                return "无法启用 SU2026 扩展包：" + ex.Message;
            }
        }

        /// <summary>Converts the model into a new file under Paths.Su8CacheDir and returns its path.</summary>
        public string Convert(string skpPath)
        {
            if (!Installed) throw new InvalidOperationException("SU2026 扩展包尚未安装。");
            Directory.CreateDirectory(Paths.Su8CacheDir);
            // The N format gives 32 hex digits, so each conversion writes its own file and never
            // overwrites an earlier result.
            string outPath = Path.Combine(Paths.Su8CacheDir, "su8-" + Guid.NewGuid().ToString("N") + ".skp");
            var psi = new ProcessStartInfo(ConverterPath, "\"" + skpPath + "\" \"" + outPath + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardError = true;
            using (Process process = Process.Start(psi))
            {
                // Standard error is read asynchronously before the wait, so the child cannot block
                // on a full pipe while this thread waits for it to exit.
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(ConvertTimeoutMs))
                {
                    // Kill can fail if the process has just exited; that is ignored, and the
                    // timeout is reported regardless.
                    try { process.Kill(); } catch (Exception) { }
                    throw new TimeoutException("SU2026 转换超时。");
                }
                string error = stderr.Result.Trim();
                if (process.ExitCode != 0 || !File.Exists(outPath))
                {
                    // A zero exit code with no output file also counts as failure. The message
                    // carries the trimmed standard error text, or the exit code when that text is
                    // empty.
                    throw new InvalidOperationException("SU2026 转换失败：" + (error.Length > 0 ? error : "退出码 " + process.ExitCode));
                }
            }
            return outPath;
        }
    }
}
