// Stand-in for the Edge WebView2 runtime (Microsoft.Web.WebView2.Core), which these machines lack.
// It renders nothing and runs no JavaScript: Navigate loads the address over HTTP, and every step
// is logged, one line each, in the stand-in WebView2 control (WinForms/WebView2.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString()
        {
            // A fixed string here; the real method reports the installed Edge WebView2 runtime's
            // version.
            return "0.0.0.0 (stubs/WebView2 stand-in, no Edge runtime)";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2
    {
        private readonly WinForms.WebView2 view_;
        private readonly List<string> scripts_ = new List<string>();

        internal CoreWebView2(WinForms.WebView2 view)
        {
            view_ = view;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable 67 // nothing in the stand-in opens windows, asks permissions or has a process to lose
        /// <summary>
        /// These three events are never raised in this stub. The real runtime raises them for
        /// new-window requests, permission prompts and browser process failures.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore 67

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // The script is only stored and counted here. The real runtime runs it in every new
            // document.
            scripts_.Add(javaScript);
            view_.Log("preload script: " + javaScript.Length + " chars");
            return Task.FromResult("script-" + scripts_.Count);
        }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                view_.Log("blocked: " + uri);
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                int status = Get(uri);
                try
                {
                    view_.BeginInvoke(new Action(delegate
                    {
                        view_.Log("loaded: " + uri + " " + status);
                        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(status == 200));
                    }));
                }
                catch (Exception) { } // the window is gone
            });
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            // The message is only logged here and no page receives it, whereas the real call
            // delivers it to the page's script.
            view_.Log("message: " + webMessageAsJson);
        }

        private static int Get(string uri)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                using (var response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode;
            }
            catch (WebException ex)
            {
                var response = ex.Response as HttpWebResponse;
                return response == null ? 0 : (int)response.StatusCode;
            }
            catch (Exception) { return 0; }
        }
    }

    public sealed class CoreWebView2Settings
    {
        public CoreWebView2Settings()
        {
            AreDevToolsEnabled = true;
            AreBrowserAcceleratorKeysEnabled = true;
            AreDefaultContextMenusEnabled = true;
        }

        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; private set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

    public enum CoreWebView2ProcessFailedReason { Unexpected }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
        public CoreWebView2ProcessFailedReason Reason { get; private set; }
    }
}
