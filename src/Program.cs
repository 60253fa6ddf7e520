/*
 * Starts the viewer. A "--selftest" first argument runs SelfTest instead. Otherwise the first
 * existing supported model path is taken from the arguments and a single-instance lock is tried. A
 * second instance forwards that path to the running one and exits. The first instance checks for
 * the WebView2 runtime, starts the static server on its fixed port, then runs MainForm with a
 * control server whose commands are marshalled onto the UI thread, and stops everything after the
 * form closes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace SkpFastViewer2
{
    /// <summary>
    /// Commands arriving on the control port; HandleControl acts on OpenFile and Activate and
    /// ignores None.
    /// </summary>
    internal enum CtrlCommand
    {
        None = 0,
        OpenFile = 1,
        Activate = 2
    }

    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // The self-test branch runs before the single-instance check, so it does not take the
            // lock.
            if (args != null && args.Length > 0 &&
                string.Equals(args[0], "--selftest", StringComparison.OrdinalIgnoreCase))
            {
                return SelfTest.Run(args);
            }

            string openPath = PickSkpFromArgs(args);

            // A null result means the lock was not acquired; the path, possibly null, is then
            // forwarded and this process exits.
            SingleInstance instance = SingleInstance.Acquire();
            if (instance == null)
            {
                bool forwarded = SingleInstance.TryForwardOpen(openPath);
                if (!forwarded)
                {
                    try
                    {
                        MessageBox.Show(
                            "全能模型查看器 已在运行，但无法通知主窗口。\n\n请手动将模型文件拖入全能模型查看器 窗口。",
                            Paths.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception) { }
                }
                // The secondary instance exits with 0 whether or not forwarding worked.
                return 0;
            }

            try
            {
                return RunFirstInstance(openPath, instance);
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox.Show("启动失败：\n\n" + ex.Message + "\n\n" + ex.GetType().Name,
                        Paths.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (Exception) { }
                return 1;
            }
            finally { instance.Dispose(); }
        }

        /// <summary>
        /// Skips empty arguments and anything starting with "-" or "/", then returns the first
        /// supported model path that exists as a file, made absolute; null if none qualifies.
        /// </summary>
        private static string PickSkpFromArgs(string[] args)
        {
            if (args == null) return null;
            foreach (string raw in args)
            {
                if (raw == null) continue;
                string a = raw.Trim();
                if (a.Length == 0) continue;
                if (a.StartsWith("-", StringComparison.Ordinal) || a.StartsWith("/", StringComparison.Ordinal)) continue;
                if (!OpenFileRegistry.IsSupportedModel(a)) continue;
                string full;
                try { full = Path.GetFullPath(a); }
                catch (Exception) { continue; }
                if (File.Exists(full)) return full;
            }
            return null;
        }

        private static int RunFirstInstance(string openPath, SingleInstance instance)
        {
            string version = null;
            // A null version, or an exception while reading it, means no usable WebView2 runtime,
            // and startup stops with code 1.
            try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (Exception) { version = null; }
            if (version == null)
            {
                MessageBox.Show(
                    "未检测到 Microsoft Edge WebView2 Runtime。\n\n"
                    + "全能模型查看器 依赖系统自带的 WebView2 Runtime 渲染界面。\n"
                    + "请安装 WebView2 Runtime（Evergreen）后重试：\n"
                    + "https://developer.microsoft.com/microsoft-edge/webview2/",
                    Paths.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }

            var registry = new OpenFileRegistry();
            var su8 = new Su8Pack();
            // The port is fixed; a bind failure shows an error and exits with 1 rather than
            // picking another port.
            var server = new StaticServer(Paths.HttpPort, Paths.WebRoot, registry, su8);
            try
            {
                server.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "本地服务端口 " + Paths.HttpPort + " 被占用，无法启动。\n\n"
                    + "请关闭占用该端口的程序后重试（端口固定用于保持数据 origin，不会自动更换）。\n\n"
                    + ex.Message,
                    Paths.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var form = new MainForm(openPath, registry, server);
            // BeginInvoke marshals each command onto the form's UI thread, where DeliverOpenFile's
            // queue lives; exceptions from BeginInvoke, such as after the form's handle is gone,
            // are swallowed.
            var control = new ControlServer(
                Paths.CtrlPort,
                (command, data) =>
                {
                    try { form.BeginInvoke(new Action(delegate { HandleControl(command, data, form); })); }
                    catch (Exception) { }
                });
            control.TryStart();

            // Blocks until the form closes; the control server stops first so no new commands
            // reach a closed form.
            Application.Run(form);

            control.Stop();
            server.Stop();
            instance.Release();
            return 0;
        }

        /// <summary>
        /// An OpenFile command without data is ignored.
        /// </summary>
        private static void HandleControl(CtrlCommand command, string data, MainForm form)
        {
            if (command == CtrlCommand.OpenFile && data != null)
            {
                form.DeliverOpenFile(data);
            }
            else if (command == CtrlCommand.Activate)
            {
                form.RestoreAndFocus();
            }
        }
    }
}
