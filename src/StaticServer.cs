/*
 * Runs a small HTTP/1.1 server on the loopback interface that answers one request per connection
 * and then closes it. A background accept loop hands each connection to a thread-pool thread. That
 * thread reads the header block, rejects unsupported methods and foreign Origin headers, then
 * routes by path. Paths under the su8 prefix go to a small JSON and upload API backed by Su8Pack.
 * Token paths stream a model file resolved through OpenFileRegistry, and anything else is served
 * from the web root with a path-containment check. Start must run before any request is accepted,
 * and Stop ends the accept loop without cancelling connections already being handled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SkpFastViewer2
{
    /// <summary>
    /// Tiny threaded HTTP/1.1 server bound to 127.0.0.1.
    /// Serves:
    ///   /                                   → web/index.html
    ///   /&lt;path&gt;                              → file under web/
    ///   /__skp_file/&lt;token&gt;                  → SKP resolved from OpenFileRegistry
    /// </summary>
    internal sealed class StaticServer
    {
        /// <summary>
        /// The web root is made absolute once here so ServeStatic can compare candidate paths
        /// against a canonical prefix.
        /// </summary>
        public StaticServer(int port, string webRoot, OpenFileRegistry registry, Su8Pack su8Pack)
        {
            port_ = port;
            webRoot_ = Path.GetFullPath(webRoot);
            registry_ = registry;
            su8Pack_ = su8Pack;
            BuildMimeTable();
        }

        public int Port { get { return port_; } }
        public string WebRoot { get { return webRoot_; } }

        /// <summary>
        /// Refuses to start without web/index.html, before any socket is bound. It listens on
        /// loopback only with a backlog of 16. The accept thread is a background thread, so it does
        /// not keep the process alive on exit.
        /// </summary>
        public void Start()
        {
            if (running_) return;
            var indexPath = Path.Combine(webRoot_, "index.html");
            if (!File.Exists(indexPath))
                throw new InvalidOperationException(
                    "web/index.html 不存在。请先在 desktop-wv2 执行 scripts\\copy-web.cmd（或 app/ 下 npm run build）。");

            listener_ = new TcpListener(IPAddress.Loopback, port_);
            listener_.Start(16);
            running_ = true;
            acceptThread_ = new Thread(AcceptLoop);
            acceptThread_.IsBackground = true;
            acceptThread_.Name = "StaticServerAccept";
            acceptThread_.Start();
        }

        public void Stop()
        {
            // The flag is cleared before the listener stops. The AcceptTcpClient call that is
            // blocked then throws, and the loop sees running_ false and exits.
            running_ = false;
            try { if (listener_ != null) listener_.Stop(); } catch (Exception) { }
        }

        private void AcceptLoop()
        {
            while (running_)
            {
                TcpClient client = null;
                try
                {
                    client = listener_.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break;
                }

                // A connection accepted during shutdown is closed instead of being handed to a
                // worker.
                if (!running_)
                {
                    try { client.Close(); } catch (Exception) { }
                    break;
                }

                // client is a fresh local on each iteration, so every queued closure captures its
                // own connection.
                ThreadPool.QueueUserWorkItem(_ => HandleConnection(client));
            }
        }

        private void HandleConnection(TcpClient client)
        {
            try
            {
                // Responses carry "Connection: close", so exactly one request is handled and the
                // client is disposed when this block ends.
                using (client)
                {
                    client.ReceiveTimeout = 10000;
                    client.SendTimeout = 60000;
                    var stream = client.GetStream();

                    var headerBytes = ReadHeader(stream);
                    if (headerBytes == null) return;

                    // Example: a first line of "GET /a.js?v=1 HTTP/1.1" gives method GET and
                    // target "/a.js?v=1".
                    var headerStr = Encoding.ASCII.GetString(headerBytes);
                    var lines = headerStr.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    if (lines.Length == 0) return;

                    var requestLine = lines[0].Split(' ');
                    if (requestLine.Length < 2) return;

                    var method = requestLine[0];
                    var target = requestLine[1];
                    var isHead = string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
                    var isPost =
                        string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase);
                    var isGetOrHead =
                        string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) || isHead;
                    // POST passes this gate, but it is only honoured for su8 API paths. Any other
                    // POST is rejected after routing is decided.
                    if (!isGetOrHead && !isPost)
                    {
                        SendText(client, 405, "Method Not Allowed", "text/plain; charset=utf-8", "405 Method Not Allowed");
                        return;
                    }

                    var originHeader = GetHeader(lines, "Origin");
                    // Requests with no Origin header are allowed. Only a header naming a
                    // non-loopback origin is refused.
                    if (!string.IsNullOrEmpty(originHeader) && !IsLocalOrigin(originHeader))
                    {
                        SendText(client, 403, "Forbidden", "text/plain; charset=utf-8", "403 Forbidden: cross-origin");
                        return;
                    }

                    var pathPart = target;
                    var queryIdx = pathPart.IndexOf('?');
                    // "/a.js?v=1" becomes "/a.js" before routing and file lookup.
                    if (queryIdx >= 0) pathPart = pathPart.Substring(0, queryIdx);

                    if (pathPart.StartsWith(Su8ApiPrefix, StringComparison.Ordinal))
                    {
                        HandleSu8Api(client, pathPart, headerBytes, lines, stream, isPost, isHead);
                        return;
                    }
                    if (isPost)
                    {
                        SendText(client, 405, "Method Not Allowed", "text/plain; charset=utf-8", "405 Method Not Allowed");
                        return;
                    }

                    if (pathPart.StartsWith("/__skp_file/", StringComparison.Ordinal))
                    {
                        // Everything after the prefix counts as the token, so "/__skp_file/abc/x"
                        // yields "abc/x", which fails IsValidToken and gets a 404.
                        var token = pathPart.Substring("/__skp_file/".Length);
                        ServeToken(client, token, isHead);
                        return;
                    }

                    ServeStatic(client, pathPart, isHead);
                }
            }
            catch (Exception)
            {
                // Best-effort; errors already flushed where possible.
            }
        }

        /// <summary>
        /// Reads in 4 KB chunks and rescans the whole accumulated buffer for CRLFCRLF after each
        /// read. It returns all bytes read so far, including any body bytes past the terminator,
        /// which TryReadBody then reuses. It returns null if the peer closes first or about 64 KB
        /// arrive with no terminator.
        /// </summary>
        private static byte[] ReadHeader(NetworkStream stream)
        {
            var ms = new MemoryStream();
            var buf = new byte[HeaderReadBuffer];
            var total = 0;
            while (total < MaxHeaderBytes)
            {
                var n = stream.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                ms.Write(buf, 0, n);
                total += n;

                var data = ms.ToArray();
                if (IndexOfBytes(data, HeaderTerminator) >= 0)
                    return data;
            }
            return null;
        }

        private void ServeStatic(TcpClient client, string pathPart, bool headOnly)
        {
            string relative;
            try
            {
                // Percent-escapes are decoded before the containment check, so an encoded "%2e%2e"
                // is treated as ".." and caught below.
                relative = Uri.UnescapeDataString(pathPart);
            }
            catch (Exception)
            {
                SendText(client, 400, "Bad Request", "text/plain; charset=utf-8", "400 Bad Request");
                return;
            }

            relative = relative.Replace('/', Path.DirectorySeparatorChar);
            var rel = relative.TrimStart(Path.DirectorySeparatorChar);
            string candidate;
            try
            {
                candidate = Path.GetFullPath(Path.Combine(webRoot_, rel));
            }
            catch (Exception)
            {
                SendText(client, 400, "Bad Request", "text/plain; charset=utf-8", "400 Bad Request");
                return;
            }

            // Comparing against the root plus a separator stops "C:\app\web2\x" from matching root
            // "C:\app\web". Example: "/../secret" trims to "..\secret" and resolves to
            // "C:\app\secret", which gets a 403.
            var rootWithSep = webRoot_.EndsWith(
                Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? webRoot_
                : webRoot_ + Path.DirectorySeparatorChar;

            if (!string.Equals(candidate, webRoot_, StringComparison.OrdinalIgnoreCase) &&
                !candidate.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            {
                SendText(client, 403, "Forbidden", "text/plain; charset=utf-8", "403 Forbidden");
                return;
            }

            var filePath = candidate;
            // "/" trims to an empty path that equals the root exactly, so it is served as the
            // root's index.html.
            if (Directory.Exists(filePath))
                filePath = Path.Combine(filePath, "index.html");

            if (!File.Exists(filePath))
            {
                SendText(client, 404, "Not Found", "text/plain; charset=utf-8", "404 Not Found");
                return;
            }

            ServeFile(client, filePath, MimeFor(filePath), headOnly);
        }

        private void ServeToken(TcpClient client, string token, bool headOnly)
        {
            if (string.IsNullOrEmpty(token) || !IsValidToken(token))
            {
                SendText(client, 404, "Not Found", "text/plain; charset=utf-8", "404 Not Found");
                return;
            }

            string diskPath;
            if (!registry_.TryResolve(token, out diskPath))
            {
                SendText(client, 404, "Not Found", "text/plain; charset=utf-8", "404 Not Found");
                return;
            }

            // The file's extension and existence are checked again at serve time, because the file
            // may have been deleted or the entry altered since registration. Model bytes are
            // always sent as octet-stream.
            if (!OpenFileRegistry.IsSupportedModel(diskPath) || !File.Exists(diskPath))
            {
                SendText(client, 404, "Not Found", "text/plain; charset=utf-8", "404 Not Found");
                return;
            }

            ServeFile(client, diskPath, "application/octet-stream", headOnly);
        }

        /// <summary>
        /// Accepts exactly the 32 lowercase hex characters that OpenFileRegistry.NewToken produces,
        /// which also keeps null or odd strings away from TryResolve.
        /// </summary>
        private static bool IsValidToken(string token)
        {
            if (token.Length != 32) return false;
            for (var i = 0; i < token.Length; i++)
            {
                var c = token[i];
                var ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!ok) return false;
            }
            return true;
        }

        private void HandleSu8Api(TcpClient client, string pathPart,
                                  byte[] headerBytes, string[] headerLines,
                                  NetworkStream stream, bool isPost, bool headOnly)
        {
            // A trailing slash is ignored, so "/__skp_su8/status/" selects "status". The endpoints
            // are status (not POST), install (POST) and convert (POST), and any other combination
            // gets a JSON 404.
            var endpoint = pathPart.Substring(Su8ApiPrefix.Length).TrimEnd('/');
            if (string.Equals(endpoint, "status", StringComparison.Ordinal) && !isPost)
            {
                SendText(client, 200, "OK", "application/json; charset=utf-8",
                         su8Pack_.StatusJson());
                return;
            }
            if (string.Equals(endpoint, "install", StringComparison.Ordinal) && isPost)
            {
                var err = su8Pack_.Install();
                // Install signals success with null and failure with a message. A failure still
                // returns HTTP 200, with ok:false and the escaped message.
                if (err == null)
                {
                    SendText(client, 200, "OK", "application/json; charset=utf-8", "{\"ok\":true}");
                }
                else
                {
                    SendText(client, 200, "OK", "application/json; charset=utf-8",
                             "{\"ok\":false,\"error\":\"" + Bridge.EscapeJson(err) + "\"}");
                }
                return;
            }
            if (string.Equals(endpoint, "convert", StringComparison.Ordinal) && isPost)
            {
                HandleSu8Convert(client, headerBytes, headerLines, stream);
                return;
            }
            SendText(client, 404, "Not Found", "application/json; charset=utf-8",
                     "{\"error\":\"unknown endpoint\"}");
        }

        /// <summary>
        /// Saves the request body to a uniquely named .skp file in the cache directory and hands
        /// that path to Su8Pack.Convert. The resulting file is streamed back. The upload is deleted
        /// in the finally block whether conversion succeeds or throws.
        /// </summary>
        private void HandleSu8Convert(TcpClient client, byte[] headerBytes, string[] headerLines,
                                      NetworkStream stream)
        {
            byte[] body;
            var status = TryReadBody(stream, headerBytes, headerLines, out body);
            if (status != 200)
            {
                SendText(client, status, "Bad Request", "application/json; charset=utf-8",
                         "{\"error\":\"" + (status == 413 ? "file too large" : "incomplete body") + "\"}");
                return;
            }
            // A missing Content-Length reads as an empty body, so it is rejected here along with
            // any body under 16 bytes.
            if (body.Length < 16)
            {
                SendText(client, 400, "Bad Request", "application/json; charset=utf-8",
                         "{\"error\":\"empty body\"}");
                return;
            }

            string uploadPath = null;
            try
            {
                // A failure to create the directory is ignored here. The FileStream below then
                // throws, and the catch reports it as a 500.
                try { Directory.CreateDirectory(Paths.Su8CacheDir); } catch (Exception) { }
                uploadPath = Path.Combine(Paths.Su8CacheDir,
                                          "upload-" + Guid.NewGuid().ToString("N") + ".skp");
                // FileMode.CreateNew throws rather than overwriting if the GUID-based name already
                // exists.
                using (var fs = new FileStream(uploadPath, FileMode.CreateNew, FileAccess.Write))
                    fs.Write(body, 0, body.Length);

                var outPath = su8Pack_.Convert(uploadPath);
                ServeFile(client, outPath, "application/octet-stream", headOnly: false);
            }
            catch (Exception ex)
            {
                SendText(client, 500, "Error", "application/json; charset=utf-8",
                         "{\"error\":\"" + Bridge.EscapeJson(ex.Message) + "\"}");
            }
            finally
            {
                if (uploadPath != null)
                {
                    try { File.Delete(uploadPath); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Returns an HTTP-style status instead of throwing. It gives 200 with an empty body when
        /// Content-Length is absent or 0, 400 when the value is unparsable or negative or the
        /// stream ends early, and 413 above 512 MiB.
        /// </summary>
        private static int TryReadBody(NetworkStream stream, byte[] headerBytes, string[] headerLines, out byte[] body)
        {
            body = new byte[0];
            var lenStr = GetHeader(headerLines, "Content-Length");
            if (string.IsNullOrEmpty(lenStr)) return 200;
            long len;
            if (!long.TryParse(lenStr, out len) || len < 0) return 400;
            if (len == 0) return 200;
            if (len > MaxUploadBytes) return 413;

            var termIdx = IndexOfBytes(headerBytes, HeaderTerminator);
            if (termIdx < 0) return 400;
            var bodyStart = termIdx + HeaderTerminator.Length;
            // Example: 300 header bytes with the terminator at 200 give bodyStart 204 and already
            // 96. A length of 1000 then copies 96 bytes and reads the remaining 904 from the
            // stream.
            var already = Math.Max(0, headerBytes.Length - bodyStart);

            var data = new byte[len];
            // Clamped so that, if more bytes were read than declared, only the declared length is
            // kept.
            var copied = (int)Math.Min(already, len);
            Array.Copy(headerBytes, bodyStart, data, 0, copied);
            while (copied < data.Length)
            {
                var n = stream.Read(data, copied, data.Length - copied);
                if (n <= 0) break;
                copied += n;
            }
            if (copied != data.Length) return 400;
            body = data;
            return 200;
        }

        /// <summary>
        /// Content-Length comes from the file size taken before reading. The body is copied in 64
        /// KB chunks and stops early if the file yields fewer bytes. HEAD gets the same headers
        /// with no body.
        /// </summary>
        private void ServeFile(TcpClient client, string filePath, string contentType, bool headOnly)
        {
            var info = new FileInfo(filePath);
            var length = info.Length;
            var stream = client.GetStream();

            WriteHead(stream, 200, "OK", contentType, length);

            if (!headOnly)
            {
                // FileShare.ReadWrite lets the file be opened even while another process holds it
                // open for writing.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var buf = new byte[StreamChunkSize];
                    long remaining = length;
                    while (remaining > 0)
                    {
                        var want = (int)Math.Min(StreamChunkSize, remaining);
                        var n = fs.Read(buf, 0, want);
                        if (n <= 0) break;
                        stream.Write(buf, 0, n);
                        remaining -= n;
                    }
                }
            }

            stream.Flush();
        }

        private void SendText(TcpClient client, int statusCode, string reason, string contentType, string body)
        {
            // Content-Length is the UTF-8 byte count, not the character count. Each Chinese
            // character in a message counts as three bytes.
            var payload = Encoding.UTF8.GetBytes(body);
            var stream = client.GetStream();
            WriteHead(stream, statusCode, reason, contentType, payload.Length);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        /// <summary>
        /// Every response, success or error, is sent with no-store caching, nosniff and Connection:
        /// close.
        /// </summary>
        private static void WriteHead(NetworkStream stream, int statusCode, string reason,
                                      string contentType, long contentLength)
        {
            var sb = new StringBuilder(256);
            sb.Append("HTTP/1.1 ").Append(statusCode.ToString(CultureInfo.InvariantCulture))
              .Append(' ').Append(reason).Append("\r\n");
            sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            sb.Append("Content-Length: ")
              .Append(contentLength.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            sb.Append("X-Content-Type-Options: nosniff\r\n");
            sb.Append("Connection: close\r\n");
            sb.Append("\r\n");
            var head = Encoding.ASCII.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
        }

        /// <summary>
        /// Naive scan returning the first match index, or -1. Example: a 10-byte haystack with a
        /// 4-byte needle tests start positions 0 to 6. A haystack shorter than the needle makes max
        /// negative and returns -1.
        /// </summary>
        private static int IndexOfBytes(byte[] haystack, byte[] needle)
        {
            if (needle.Length == 0) return 0;
            var max = haystack.Length - needle.Length;
            for (var i = 0; i <= max; i++)
            {
                var ok = true;
                for (var j = 0; j < needle.Length; j++)
                {
                    if (haystack[i + j] != needle[j]) { ok = false; break; }
                }
                if (ok) return i;
            }
            return -1;
        }

        /// <summary>
        /// Skips index 0, the request line, and matches the name plus colon without regard to case.
        /// The first match wins and its value is trimmed, so "content-length:  42 " yields "42". It
        /// returns null when the header is absent.
        /// </summary>
        private static string GetHeader(string[] lines, string name)
        {
            var prefix = name + ":";
            for (var i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(prefix.Length).Trim();
            }
            return null;
        }

        private static bool IsLocalOrigin(string origin)
        {
            Uri uri;
            if (Uri.TryCreate(origin, UriKind.Absolute, out uri))
            {
                // Match IPv4/localhost loopback.
                var host = uri.Host;
                return host == "127.0.0.1" || host == "localhost";
            }
            return origin.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                   origin.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unknown or missing extensions fall back to octet-stream. The lookup ignores case through
        /// the table's comparer.
        /// </summary>
        private string MimeFor(string filePath)
        {
            var ext = Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(ext)) return "application/octet-stream";
            string mime;
            if (mime_.TryGetValue(ext, out mime)) return mime;
            return "application/octet-stream";
        }

        private void BuildMimeTable()
        {
            mime_[".html"] = "text/html; charset=utf-8";
            mime_[".htm"] = "text/html; charset=utf-8";
            mime_[".js"] = "text/javascript; charset=utf-8";
            mime_[".mjs"] = "text/javascript; charset=utf-8";
            mime_[".css"] = "text/css; charset=utf-8";
            mime_[".svg"] = "image/svg+xml";
            mime_[".png"] = "image/png";
            mime_[".jpg"] = "image/jpeg";
            mime_[".jpeg"] = "image/jpeg";
            mime_[".gif"] = "image/gif";
            mime_[".ico"] = "image/x-icon";
            mime_[".json"] = "application/json; charset=utf-8";
            mime_[".map"] = "application/json; charset=utf-8";
            mime_[".skp"] = "application/octet-stream";
            mime_[".wasm"] = "application/wasm";
            mime_[".woff"] = "font/woff";
            mime_[".woff2"] = "font/woff2";
            mime_[".ttf"] = "font/ttf";
            mime_[".otf"] = "font/otf";
        }

        private const int HeaderReadBuffer = 4096;
        private const int MaxHeaderBytes = 64 * 1024;
        private const int StreamChunkSize = 64 * 1024;
        /// <summary>
        /// 512 MiB cap on convert uploads. The whole body is buffered in memory, so this also
        /// bounds allocation per request.
        /// </summary>
        private const long MaxUploadBytes = 512L * 1024L * 1024L;
        private const string Su8ApiPrefix = "/__skp_su8/";
        private static readonly byte[] HeaderTerminator =
            Encoding.ASCII.GetBytes("\r\n\r\n");

        private readonly int port_;
        private readonly string webRoot_;
        private readonly OpenFileRegistry registry_;
        private readonly Su8Pack su8Pack_;
        private TcpListener listener_;
        /// <summary>
        /// Written by Start and Stop and read by the accept thread, so volatile keeps the accept
        /// thread from looping on a stale value.
        /// </summary>
        private volatile bool running_;
        private Thread acceptThread_;
        private readonly IDictionary<string, string> mime_
            = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
    }
}
