/*
 * Hosts the web UI in a WebView2 that fills the main window, and routes model files to open into
 * the page. WebView2 setup starts only once the form is shown. It then installs navigation, popup
 * and permission guards, creates the Bridge, injects a preload script and navigates to the local
 * app URL. File paths from the command line or the control channel are checked, queued in
 * pendingFiles_ and, once bridge_ exists, registered for a token and passed to the Bridge. Because
 * setup awaits asynchronous steps, closing_ is checked after each await so a form closed meanwhile
 * is left alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SkpFastViewer2
{
    internal sealed class MainForm : Form
    {
        private readonly string initialOpen_;
        private readonly OpenFileRegistry registry_;
        private readonly StaticServer server_;
        private readonly bool debug_;

        private WebView2 webView_;
        private Bridge bridge_;
        /// <summary>
        /// Holds full, validated paths until bridge_ exists; only the UI thread touches it in the
        /// shown code, through DeliverOpenFile and FlushPending.
        /// </summary>
        private readonly Queue<string> pendingFiles_ = new Queue<string>();
        private bool closing_;

        public MainForm(string initialOpen, OpenFileRegistry registry, StaticServer server)
        {
            initialOpen_ = initialOpen;
            registry_ = registry;
            server_ = server;
            // Only the exact value "1" turns on debug mode, which enables DevTools, browser
            // shortcut keys and the default context menu.
            debug_ = string.Equals(Environment.GetEnvironmentVariable("SKP_DEBUG"), "1", StringComparison.Ordinal);
            InitUi();
        }

        private void InitUi()
        {
            Text = Paths.Title;
            ClientSize = new Size(1440, 900);
            MinimumSize = new Size(1024, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(0x10, 0x14, 0x18);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            webView_ = new WebView2();
            webView_.Dock = DockStyle.Fill;
            Controls.Add(webView_);

            FormClosing += delegate { closing_ = true; };
            // Deferring setup to Shown ensures the window handle exists before WebView2 attaches
            // to it.
            Shown += delegate { InitWebView2(); };
        }

        /// <summary>
        /// async void, so every failure must be caught inside; the catch reports it and closes the
        /// form.
        /// </summary>
        private async void InitWebView2()
        {
            try
            {
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Paths.UserDataFolder);
                if (closing_) return;
                await webView_.EnsureCoreWebView2Async(env);
                if (closing_) return;
                CoreWebView2 core = webView_.CoreWebView2;

                // Guards are attached before the first Navigate, so even the initial navigation
                // passes through OnNavigationStarting.
                InstallSecurityGuards(core);
                core.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e)
                {
                    E2eMarker.Write("process-failed:kind=" + e.ProcessFailedKind + " reason=" + e.Reason);
                };

                bridge_ = new Bridge(core);
                string preload = LoadPreloadSource();
                if (!string.IsNullOrEmpty(preload))
                {
                    // Registered before Navigate so the preload runs in the very first document,
                    // not only in later ones.
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(preload);
                }

                core.Navigate(Paths.AppUrlPrefix);
                E2eMarker.Write("navigate:" + Paths.AppUrlPrefix);

                // bridge_ is set by now, so the initial file and anything queued earlier are
                // registered and sent right away.
                if (!string.IsNullOrEmpty(initialOpen_)) DeliverOpenFile(initialOpen_);
                FlushPending();
            }
            catch (Exception ex)
            {
                // A failure caused by the form closing mid-setup shows no message box.
                if (closing_) return;
                MessageBox.Show("WebView2 初始化失败：\n\n" + ex.Message + "\n\n" + ex.GetType().Name,
                    Paths.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        private void InstallSecurityGuards(CoreWebView2 core)
        {
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.PermissionRequested += OnPermissionRequested;
            core.Settings.AreDevToolsEnabled = debug_;
            core.Settings.AreBrowserAcceleratorKeysEnabled = debug_;
            if (!debug_) core.Settings.AreDefaultContextMenusEnabled = false;
            try { webView_.DefaultBackgroundColor = Color.FromArgb(0x10, 0x14, 0x18); }
            catch (Exception) { }
        }

        /// <summary>
        /// Any URL not starting with the app prefix, compared case-insensitively, is cancelled;
        /// allowed navigations let the Bridge reset its page state.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!e.Uri.StartsWith(Paths.AppUrlPrefix, StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                return;
            }
            if (bridge_ != null) bridge_.OnMainFrameNavigation();
        }

        /// <summary>
        /// Marking the request handled without supplying a new window means no popup window is
        /// opened.
        /// </summary>
        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
        }

        private void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            e.State = CoreWebView2PermissionState.Deny;
        }

        /// <summary>
        /// Paths are made absolute first; nonexistent or unsupported files are logged as rejected
        /// and never queued.
        /// </summary>
        public void DeliverOpenFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception) { return; }
            if (!File.Exists(full) || !OpenFileRegistry.IsSupportedModel(full))
            {
                E2eMarker.Write("deliver-reject:" + full);
                return;
            }
            E2eMarker.Write("deliver:" + full);
            pendingFiles_.Enqueue(full);
            FlushPending();
        }

        /// <summary>
        /// Does nothing until bridge_ exists; later calls drain the queue. A file whose
        /// registration throws is skipped silently and the rest still go through.
        /// </summary>
        private void FlushPending()
        {
            if (bridge_ == null) return;
            while (pendingFiles_.Count > 0)
            {
                string p = pendingFiles_.Dequeue();
                string token;
                try { token = registry_.Register(p); }
                catch (Exception) { continue; }
                var payload = new SkpOpenPayload { Path = p, Name = Path.GetFileName(p), Token = token };
                bridge_.QueueOrSend(payload);
            }
        }

        public void RestoreAndFocus()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            BringToFront();
        }

        /// <summary>
        /// Prefers the first embedded resource ending in ".preload.js", then a preload.js file
        /// beside the executable, otherwise null, in which case no preload is injected.
        /// </summary>
        private static string LoadPreloadSource()
        {
            var asm = typeof(MainForm).Assembly;
            try
            {
                foreach (string name in asm.GetManifestResourceNames())
                {
                    if (name.EndsWith(".preload.js", StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream s = asm.GetManifestResourceStream(name))
                        {
                            if (s == null) continue;
                            using (var reader = new StreamReader(s, Encoding.UTF8))
                            {
                                return reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            string fileCopy = Path.Combine(Paths.BaseDir, "preload.js");
            return File.Exists(fileCopy) ? File.ReadAllText(fileCopy, Encoding.UTF8) : null;
        }
    }
}
