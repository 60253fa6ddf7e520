/*
 * Decides whether this process becomes the one running window, and lets a later launch pass its
 * work to that window. Acquire returns an owning instance only when the named mutex was newly
 * created and nothing answers on the control port; otherwise it returns null. A launch that gets
 * null can use TryForwardOpen, which sends OpenFile and Activate lines and requires an OK reply to
 * each. Dispose releases the mutex at most once and then disposes it.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SkpFastViewer2
{
    /// <summary>
    /// One running window per user: the named mutex Paths.MutexName, and the control
    /// port for runtimes (Mono) whose named mutexes are not shared between processes.
    /// </summary>
    internal sealed class SingleInstance : IDisposable
    {
        /// <summary>
        /// Bounds each connection attempt, so a launch with nothing listening waits at most 1.5
        /// seconds.
        /// </summary>
        private const int ConnectTimeoutMs = 1500;

        private readonly Mutex mutex_;
        private bool owned_;

        private SingleInstance(Mutex mutex)
        {
            mutex_ = mutex;
            owned_ = true;
        }

        public static SingleInstance Acquire()
        {
            bool createdNew;
            // initiallyOwned is true, so the process that creates the mutex holds it at once.
            var mutex = new Mutex(true, Paths.MutexName, out createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                return null;
            }
            var instance = new SingleInstance(mutex);
            // If the mutex is new but something accepts on the control port, another instance is
            // running whose mutex this process cannot see, so this instance backs out.
            using (TcpClient running = Connect())
            {
                if (running == null) return instance;
            }
            instance.Dispose();
            return null;
        }

        /// <summary>Hands the path (if any) and Activate to the running window; true when it answered OK.</summary>
        public static bool TryForwardOpen(string path)
        {
            try
            {
                using (TcpClient client = Connect())
                {
                    if (client == null) return false;
                    client.ReceiveTimeout = 5000;
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, new UTF8Encoding(false));
                    var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.AutoFlush = true;
                    // With no path only Activate is sent. An ERR or a missing reply to OpenFile
                    // returns false before Activate is sent.
                    if (!string.IsNullOrEmpty(path))
                    {
                        writer.WriteLine(CtrlCommand.OpenFile + "\t" + path);
                        if (reader.ReadLine() != "OK") return false;
                    }
                    writer.WriteLine(CtrlCommand.Activate.ToString());
                    return reader.ReadLine() == "OK";
                }
            }
            catch (Exception) { return false; }
        }

        private static TcpClient Connect()
        {
            var client = new TcpClient();
            try
            {
                // Wait returns false on timeout. A refused connection surfaces from Wait as an
                // exception, which is caught; either way the client is closed and null is
                // returned.
                if (client.ConnectAsync(Paths.Host, Paths.CtrlPort).Wait(ConnectTimeoutMs)) return client;
            }
            catch (Exception) { }
            client.Close();
            return null;
        }

        public void Release()
        {
            if (!owned_) return;
            // owned_ is cleared first, so a second Release or Dispose does nothing. ReleaseMutex
            // throws when called from a thread that does not own the mutex, and the catch swallows
            // that.
            owned_ = false;
            try { mutex_.ReleaseMutex(); } catch (Exception) { }
        }

        public void Dispose()
        {
            Release();
            mutex_.Dispose();
        }
    }
}
