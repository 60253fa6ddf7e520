// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), which needs the
// Edge runtime these machines lack. It renders no page: it is a read-only multi-line text box
// that logs what the web view is asked to do and what comes back, one line each.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : TextBox
    {
        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Vertical;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get; set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void Log(string line)
        {
            AppendText(line + Environment.NewLine);
        }
    }
}
