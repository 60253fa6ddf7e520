/*
 * Tests that run the app's local HTTP server, control server and main form in-process and check
 * what they visibly do: the self-test verdict, the page load followed by one skp-open message
 * whose token the registry resolves, JSON escaping, forwarding from a second launch, and the su8
 * convert endpoint before and after install. The tests bind fixed ports, so parallel runs are
 * turned off. Each test that starts a server stops it in a finally block, which frees the port for
 * the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using SkpFastViewer2;
using Xunit;

// The jobs bind the fixed ports 36531 and 36532.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    /// <summary>
    /// The model under the web root's fixtures folder is the command-line model in the form test
    /// and the upload body in the su8 test.
    /// </summary>
    private static readonly string Fixture = Path.Combine(Paths.WebRoot, "fixtures", "house-mfc.skp");

    [Fact]
    public void SelfTestPasses()
    {
        // The self-test writes its report lines to this temp file, and the last line must carry
        // the PASS verdict.
        string result = Path.GetTempFileName();
        Assert.Equal(0, SelfTest.Run(new[] { "--selftest", result }));
        Assert.StartsWith("SELFTEST RESULT: PASS", File.ReadAllLines(result).Last());
    }

    [Fact]
    public void StartLoadsThePageThenHandsTheCommandLineModelOnce()
    {
        var registry = new OpenFileRegistry();
        var server = new StaticServer(Paths.HttpPort, Paths.WebRoot, registry, new Su8Pack());
        server.Start();
        string log = null;
        bool devTools = true;
        try
        {
            // The form runs on its own STA thread with its own message loop, and the test thread
            // waits at most 60 seconds for it to finish.
            var ui = new Thread(() =>
            {
                var form = new MainForm(Fixture, registry, server);
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                DateTime until = DateTime.UtcNow.AddSeconds(20);
                // Every 100 ms the tick checks the web view's text log, one line per event, until
                // an skp-open line appears or 20 seconds pass. The tick then tries an outside
                // navigation, reads the DevTools setting and copies the log on the UI thread that
                // owns the control.
                timer.Tick += delegate
                {
                    var view = (WebView2)form.Controls[0];
                    if (!view.Text.Contains("skp-open") && DateTime.UtcNow < until) return;
                    timer.Stop();
                    if (view.CoreWebView2 != null)
                    {
                        view.CoreWebView2.Navigate("http://example.com/");
                        devTools = view.CoreWebView2.Settings.AreDevToolsEnabled;
                    }
                    log = view.Text;
                    form.Close();
                };
                timer.Start();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(TimeSpan.FromSeconds(60)));
        }
        finally { server.Stop(); }

        // Trimming strips the '\r' left over from each Environment.NewLine once the text is split
        // on '\n'.
        List<string> lines = log.Split('\n').Select(l => l.Trim()).ToList();
        Assert.Contains(lines, l => Regex.IsMatch(l, @"^preload script: [1-9]\d* chars$"));
        int loaded = lines.IndexOf("loaded: http://127.0.0.1:36531/ 200");
        List<string> messages = lines.Where(l => l.StartsWith("message: ")).ToList();
        Assert.Single(messages);
        // The page must report a 200 load before the only message, so the model is handed over
        // once and only after the load.
        Assert.True(loaded >= 0 && loaded < lines.IndexOf(messages[0]), log);
        string full = Path.GetFullPath(Fixture);
        Assert.Contains("\"type\":\"skp-open\",\"path\":\"" + Bridge.EscapeJson(full) + "\",\"name\":\"house-mfc.skp\"", messages[0]);
        // The token is 32 lowercase hex digits, and the registry must map it back to the fixture's
        // full path.
        string token = Regex.Match(messages[0], "\"token\":\"([0-9a-f]{32})\"").Groups[1].Value;
        string resolved;
        Assert.True(registry.TryResolve(token, out resolved));
        Assert.Equal(full, resolved);
        // The navigation to another origin must be logged as blocked, and DevTools must be off.
        Assert.Contains("blocked: http://example.com/", lines);
        Assert.False(devTools);
    }

    [Fact]
    public void EscapeJsonEscapesQuoteBackslashAndControlCharacters()
    {
        Assert.Equal("C:\\\\m\\\"1\\\".skp\\u000a\\u0001", Bridge.EscapeJson("C:\\m\"1\".skp\n\u0001"));
    }

    [Fact]
    public void SecondLaunchForwardsOpenFileThenActivate()
    {
        // With nothing listening on the control port, forwarding fails.
        Assert.False(SingleInstance.TryForwardOpen("other.obj"));
        var received = new List<string>();
        var control = new ControlServer(Paths.CtrlPort, (command, data) => received.Add(command + ":" + data));
        Assert.True(control.TryStart());
        try
        {
            Assert.Null(SingleInstance.Acquire());
            Assert.True(SingleInstance.TryForwardOpen("/models/other.obj"));
            Assert.True(SingleInstance.TryForwardOpen(null));
        }
        finally { control.Stop(); }
        // Two forwards give three entries: a path gives OpenFile then Activate, and null gives
        // only Activate.
        Assert.Equal(new[] { "OpenFile:/models/other.obj", "Activate:", "Activate:" }, received);
    }

    [Fact]
    public async Task Su8PackConvertsOnlyOnceInstalled()
    {
        // SKP_USERDATA names a fresh, unique directory so that no earlier install is found, and it
        // is cleared in finally.
        string userData = Path.Combine(Path.GetTempPath(), "skp-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("SKP_USERDATA", userData);
        var server = new StaticServer(Paths.HttpPort, Paths.WebRoot, new OpenFileRegistry(), new Su8Pack());
        server.Start();
        try
        {
            using (var http = new HttpClient { BaseAddress = new Uri(Paths.AppUrlPrefix) })
            {
                byte[] model = File.ReadAllBytes(Fixture);

                // Before install, a conversion returns 500 with an error field in the JSON body.
                HttpResponseMessage early = await http.PostAsync("__skp_su8/convert", new ByteArrayContent(model));
                Assert.Equal(500, (int)early.StatusCode);
                Assert.Contains("\"error\"", await early.Content.ReadAsStringAsync());

                HttpResponseMessage install = await http.PostAsync("__skp_su8/install", null);
                Assert.Equal("{\"ok\":true}", await install.Content.ReadAsStringAsync());
                Assert.Contains("\"installed\":true", await http.GetStringAsync("__skp_su8/status"));

                HttpResponseMessage done = await http.PostAsync("__skp_su8/convert", new ByteArrayContent(model));
                Assert.Equal(200, (int)done.StatusCode);
                // After install, the converted model is byte-for-byte the upload, since the
                // converter copies its input.
                Assert.Equal(model, await done.Content.ReadAsByteArrayAsync());

                // An empty body is rejected with 400.
                HttpResponseMessage empty = await http.PostAsync("__skp_su8/convert", new ByteArrayContent(new byte[0]));
                Assert.Equal(400, (int)empty.StatusCode);
            }
        }
        finally
        {
            server.Stop();
            Environment.SetEnvironmentVariable("SKP_USERDATA", null);
        }
    }
}
