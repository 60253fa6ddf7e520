/*
 * Delivers opened-model payloads to the web page as JSON web messages of type skp-open. A payload
 * that arrives before a successful navigation has completed is queued, and the queue is flushed in
 * arrival order on the next successful NavigationCompleted. OnMainFrameNavigation clears
 * readiness, so payloads sent after it wait for that navigation's successful completion.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace SkpFastViewer2
{
    internal sealed class SkpOpenPayload
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Token { get; set; }
    }

    /// <summary>
    /// Hands opened models to the page as skp-open web messages, holding them back
    /// until the main-frame navigation has completed.
    /// </summary>
    internal sealed class Bridge
    {
        private readonly CoreWebView2 core_;
        private readonly Queue<SkpOpenPayload> queue_ = new Queue<SkpOpenPayload>();
        private bool ready_;

        public Bridge(CoreWebView2 core)
        {
            core_ = core;
            core_.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                // A failed load leaves the bridge not ready, so queued payloads stay queued until
                // a later navigation succeeds rather than going to a page that never loaded.
                if (!e.IsSuccess) return;
                ready_ = true;
                while (queue_.Count > 0) Post(queue_.Dequeue());
            };
        }

        public void OnMainFrameNavigation()
        {
            // Payloads passed to QueueOrSend from now on are queued until the next successful
            // NavigationCompleted.
            ready_ = false;
        }

        public void QueueOrSend(SkpOpenPayload payload)
        {
            if (ready_) Post(payload);
            else queue_.Enqueue(payload);
        }

        private void Post(SkpOpenPayload payload)
        {
            // The JSON is assembled by hand, and each field passes through EscapeJson, so a null
            // field is sent as an empty string.
            core_.PostWebMessageAsJson(
                "{\"type\":\"skp-open\",\"path\":\"" + EscapeJson(payload.Path)
                + "\",\"name\":\"" + EscapeJson(payload.Name)
                + "\",\"token\":\"" + EscapeJson(payload.Token) + "\"}");
        }

        public static string EscapeJson(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length + 8);
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
