/*
 * Runs the viewer's two test aids: an optional trace log and an end-to-end self-test of the local
 * HTTP server. E2eMarker appends single lines to a file named by an environment variable and is
 * silent when that variable is unset. SelfTest starts its own StaticServer on the application's
 * fixed port and drives it with hand-built HTTP requests over raw loopback sockets. Each result
 * goes through Check, which records a PASS or FAIL line and counts failures in shared static
 * state. Run then writes all recorded lines, plus a summary, to an optional result file and
 * returns a process exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SkpFastViewer2
{
    /// <summary>
    /// Tracing is opt-in: with SKP_MARKER unset or empty, Write does nothing, and the catch
    /// swallows every exception so a trace can never interrupt the caller.
    /// </summary>
    internal static class E2eMarker
    {
        internal static void Write(string text)
        {
            try
            {
                string path = Environment.GetEnvironmentVariable("SKP_MARKER");
                if (string.IsNullOrEmpty(path)) return;
                string dir = Path.GetDirectoryName(path);
                // A bare file name gives an empty directory part, so directory creation is skipped
                // and the file lands in the current directory.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Each call opens, appends one UTF-8 line and closes the file, so lines from
                // separate calls stay whole and keep their order.
                File.AppendAllText(path, text + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// failures_ and Lines_ are static and never reset, so Run is meant to be called once per
    /// process.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Counts only failed Check calls; setup failures in RunCore return 1 without touching this
        /// count.
        /// </summary>
        private static int failures_;
        private static readonly List<string> Lines_ = new List<string>();

        /// <summary>
        /// args[0] is the selftest switch, so the optional result file path is args[1]. Exit code 0
        /// means every check passed, 1 means a failed check or setup step, and 2 means RunCore
        /// threw.
        /// </summary>
        internal static int Run(string[] args)
        {
            string resultPath = (args != null && args.Length > 1) ? args[1] : null;
            int code;
            try { code = RunCore(); }
            catch (Exception ex) { Add("EXCEPTION", ex.ToString()); code = 2; }
            // For example, two failed checks give "SELFTEST RESULT: FAIL (failures=2)", always as
            // the last recorded line.
            string summary = "SELFTEST RESULT: " + (code == 0 ? "PASS" : "FAIL") + " (failures=" + failures_ + ")";
            Lines_.Add(summary);
            // A failure to write the result file is ignored, so the exit code still reports the
            // outcome.
            try
            {
                if (!string.IsNullOrEmpty(resultPath))
                {
                    string rdir = Path.GetDirectoryName(resultPath);
                    if (!string.IsNullOrEmpty(rdir)) Directory.CreateDirectory(rdir);
                    File.WriteAllLines(resultPath, Lines_.ToArray(), Encoding.UTF8);
                }
            }
            catch (Exception) { }
            return code;
        }

        private static int RunCore()
        {
            // The test binds the same fixed port as the application, so it cannot run while the
            // viewer is open.
            Add("case", "selftest start port=" + Paths.HttpPort + " webRoot=" + Paths.WebRoot);

            string index = Path.Combine(Paths.WebRoot, "index.html");
            // These files come from the web build; without them no HTTP check means anything, so
            // the run stops with code 1.
            if (!File.Exists(index)) { Add("FAIL", "web/index.html missing (run copy-web first)"); return 1; }
            string fixturesDir = Path.Combine(Paths.WebRoot, "fixtures");
            string fixture = Path.Combine(fixturesDir, "house-mfc.skp");
            if (!Directory.Exists(fixturesDir) || !File.Exists(fixture)) { Add("FAIL", "fixtures/house-mfc.skp missing"); return 1; }

            // reg is the same registry the server resolves tokens against, which is why a token
            // registered here is served below.
            var reg = new OpenFileRegistry();
            var su8 = new Su8Pack();
            var server = new StaticServer(Paths.HttpPort, Paths.WebRoot, reg, su8);
            // The finally stops the server on every return path after construction, including the
            // bind-failure return.
            try
            {
                try { server.Start(); }
                catch (Exception ex)
                {
                    Add("FAIL", "cannot bind " + Paths.HttpPort + " (app already running?): " + ex.Message);
                    return 1;
                }

                RawResponse idx = RawGet("/", false);
                Check(idx.StatusCode == 200, "GET / -> 200", idx.StatusLine);
                Check(idx.BodyLength > 0, "GET / body>0", "len=" + idx.BodyLength);
                // HeaderContains scans the whole header block, so "no-store" anywhere in it
                // passes; the detail shows the actual Cache-Control value.
                Check(HeaderContains(idx.Headers, "no-store"), "GET / no-store", GetHeaderValue(idx.Headers, "Cache-Control"));

                string assetJs = FindFirstAssetJs();
                Check(assetJs != null, "assets js exists", "vite build output");
                if (assetJs != null)
                {
                    RawResponse jsr = RawGet(assetJs, false);
                    Check(jsr.StatusCode == 200, "GET " + assetJs + " -> 200", jsr.StatusLine);
                    Check(jsr.ContentType.IndexOf("text/javascript", StringComparison.OrdinalIgnoreCase) >= 0,
                        "js MIME text/javascript", jsr.ContentType);
                }

                RawResponse head = RawGet("/", true);
                Check(head.StatusCode == 200, "HEAD / -> 200", head.StatusLine);
                Check(head.BodyLength == 0, "HEAD body empty", "len=" + head.BodyLength);

                // The raw socket sends the path exactly as written, without the dot-segment
                // collapsing a higher-level HTTP client might do, so the server itself must refuse
                // a path that leaves the web root.
                RawResponse trav = RawGet("/../../Windows/win.ini", false);
                Check(trav.StatusCode == 403, "traversal /../../ -> 403", trav.StatusLine);

                // A valid path with a foreign Origin header must still be refused with 403.
                RawResponse foreign = RawGet("/", false, "Origin: http://evil.example\r\n");
                Check(foreign.StatusCode == 403, "foreign origin -> 403", foreign.StatusLine);

                // The fixture is served by token, and the bytes received must equal the file on
                // disk in both length and content.
                string token = reg.Register(fixture);
                RawResponse fileResp = RawGet("/__skp_file/" + token, false);
                byte[] expected = File.ReadAllBytes(fixture);
                Check(fileResp.StatusCode == 200, "token GET -> 200", fileResp.StatusLine);
                Check(fileResp.BodyLength == expected.Length, "token body length match",
                    fileResp.BodyLength + " vs " + expected.Length);
                Check(BytesEqual(fileResp.Body, expected), "token body content match", "sha256 first-32B");
                Check(fileResp.ContentType.IndexOf("octet-stream", StringComparison.OrdinalIgnoreCase) >= 0,
                    "token octet-stream", fileResp.ContentType);

                RawResponse missToken = RawGet("/__skp_file/00000000000000000000000000000000", false);
                Check(missToken.StatusCode == 404, "unregistered token -> 404", missToken.StatusLine);

                RawResponse missFile = RawGet("/no-such-file.xyz", false);
                Check(missFile.StatusCode == 404, "missing file -> 404", missFile.StatusLine);

                // The status endpoint's body is searched only for the quoted key text, not parsed.
                RawResponse statusResp = RawGet("/__skp_su8/status", false);
                Check(statusResp.StatusCode == 200, "su8 status -> 200", statusResp.StatusLine);
                string statusBody = statusResp.Body == null ? "" : Encoding.UTF8.GetString(statusResp.Body);
                Check(statusBody.IndexOf("\"installed\"", StringComparison.Ordinal) >= 0,
                    "su8 status body has installed", statusBody);

                // An empty body means RawRequest sends no Content-Length header; the static route
                // must answer POST with 405.
                RawResponse post = RawPost("/", new byte[0]);
                Check(post.StatusCode == 405, "POST static -> 405", post.StatusLine);

                Add("case", "selftest finished failures=" + failures_);
                return failures_ == 0 ? 0 : 1;
            }
            finally
            {
                server.Stop();
            }
        }

        private static void Add(string kind, string message)
        {
            Lines_.Add("[" + kind + "] " + message);
        }

        /// <summary>
        /// The detail text is appended after " :: " only when non-empty, on both pass and fail
        /// lines.
        /// </summary>
        private static void Check(bool ok, string name, string detail)
        {
            if (ok) { Add("PASS", name + (string.IsNullOrEmpty(detail) ? "" : " :: " + detail)); return; }
            failures_++;
            Add("FAIL", name + (string.IsNullOrEmpty(detail) ? "" : " :: " + detail));
        }

        /// <summary>
        /// Sorting ordinally makes the chosen script the same on every run regardless of directory
        /// order; the result is a URL path like "/assets/x.js", or null when none exists or listing
        /// fails.
        /// </summary>
        private static string FindFirstAssetJs()
        {
            try
            {
                string assets = Path.Combine(Paths.WebRoot, "assets");
                if (!Directory.Exists(assets)) return null;
                string[] files = Directory.GetFiles(assets, "*.js");
                if (files == null || files.Length == 0) return null;
                Array.Sort(files, StringComparer.Ordinal);
                return "/assets/" + Path.GetFileName(files[0]);
            }
            catch (Exception) { return null; }
        }

        private static bool HeaderContains(string headers, string value)
        {
            return headers != null && headers.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the first header line whose name matches case-insensitively, trimmed; for
        /// "Content-Type: text/javascript; charset=utf-8" it returns "text/javascript;
        /// charset=utf-8", and an empty string when absent.
        /// </summary>
        private static string GetHeaderValue(string headers, string name)
        {
            if (string.IsNullOrEmpty(headers)) return string.Empty;
            string prefix = name + ":";
            foreach (string line in headers.Split(new string[] { "\r\n" }, StringSplitOptions.None))
            {
                if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(prefix.Length).Trim();
                }
            }
            return string.Empty;
        }

        private static bool BytesEqual(byte[] a, byte[] b)
        {
            // Null or differing lengths count as unequal, so a null body never matches.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Fields start non-null so checks like ContentType.IndexOf and Body comparisons work even
        /// on a response that failed to parse.
        /// </summary>
        private sealed class RawResponse
        {
            public int StatusCode;
            public int BodyLength;
            public string StatusLine = string.Empty;
            public string Headers = string.Empty;
            public string ContentType = string.Empty;
            public byte[] Body = new byte[0];
        }

        private static RawResponse RawGet(string path, bool headOnly) { return RawGet(path, headOnly, null); }

        private static RawResponse RawGet(string path, bool headOnly, string extraHeaders)
        {
            return RawRequest(headOnly ? "HEAD" : "GET", path, null, extraHeaders);
        }

        private static RawResponse RawPost(string path, byte[] body)
        {
            return RawRequest("POST", path, body == null ? new byte[0] : body, null);
        }

        /// <summary>
        /// Connection: close makes the server end the connection after replying, which is what ends
        /// the read loop at end of stream; no read timeout is set, so a server that keeps the
        /// connection open blocks here.
        /// </summary>
        private static RawResponse RawRequest(string method, string path, byte[] body, string extraHeaders)
        {
            var sb = new StringBuilder();
            sb.Append(method).Append(' ').Append(path).Append(" HTTP/1.1\r\n");
            sb.Append("Host: 127.0.0.1:").Append(Paths.HttpPort).Append("\r\n");
            sb.Append("Connection: close\r\n");
            if (body != null && body.Length > 0) sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            if (!string.IsNullOrEmpty(extraHeaders))
            {
                sb.Append(extraHeaders);
                // The extra headers must end in CRLF so the following blank line terminates the
                // header block.
                if (!extraHeaders.EndsWith("\r\n", StringComparison.Ordinal)) sb.Append("\r\n");
            }
            sb.Append("\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());

            byte[] raw;
            using (var client = new System.Net.Sockets.TcpClient())
            {
                client.Connect(System.Net.IPAddress.Loopback, Paths.HttpPort);
                System.Net.Sockets.NetworkStream ns = client.GetStream();
                ns.Write(head, 0, head.Length);
                if (body != null && body.Length > 0) ns.Write(body, 0, body.Length);
                ns.Flush();
                using (var ms = new MemoryStream())
                {
                    // Reads in 64 KiB chunks until Read returns 0, that is, until the server
                    // closes the connection.
                    byte[] tmp = new byte[64 * 1024];
                    int n;
                    while ((n = ns.Read(tmp, 0, tmp.Length)) > 0) ms.Write(tmp, 0, n);
                    raw = ms.ToArray();
                }
            }

            var rr = new RawResponse();
            string text = Encoding.UTF8.GetString(raw);
            // The first blank line separates headers from body; with no separator, the response
            // keeps status 0 and an empty body.
            int sep = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (sep < 0) { rr.StatusLine = "(no header terminator)"; return rr; }
            string headersText = text.Substring(0, sep);
            int bodyStart = sep + 4;
            rr.Headers = headersText;
            string[] lines = headersText.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            rr.StatusLine = lines.Length > 0 ? lines[0] : "(empty)";
            rr.StatusCode = ParseStatusCode(rr.StatusLine);
            // Everything after the separator is the body, taken raw with no chunked decoding;
            // after a HEAD request this is zero bytes.
            int bodyLen = raw.Length - bodyStart;
            rr.Body = new byte[bodyLen];
            Array.Copy(raw, bodyStart, rr.Body, 0, bodyLen);
            rr.BodyLength = bodyLen;
            rr.ContentType = GetHeaderValue(headersText, "Content-Type");
            return rr;
        }

        /// <summary>
        /// Takes the second space-separated token: "HTTP/1.1 403 Forbidden" gives 403, while an
        /// empty or malformed line gives 0, which no check accepts.
        /// </summary>
        private static int ParseStatusCode(string statusLine)
        {
            if (string.IsNullOrEmpty(statusLine)) return 0;
            string[] parts = statusLine.Split(' ');
            int code;
            if (parts.Length >= 2 && int.TryParse(parts[1], out code)) return code;
            return 0;
        }
    }
}
