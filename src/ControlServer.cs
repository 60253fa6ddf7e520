/*
 * Serves a loopback TCP line protocol for the running instance. TryStart binds the port and starts
 * a background accept thread. Each accepted connection is served on a thread-pool thread, which
 * reads lines, maps each name to a CtrlCommand, calls the handler and replies once per line. Stop
 * clears the running flag and stops the listener, which makes the blocked accept throw and ends
 * the loop. The handler is called on thread-pool threads, not on the thread that created the
 * server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SkpFastViewer2
{
    /// <summary>
    /// Control port on 127.0.0.1 through which a second launch reaches the running window.
    /// Each line is "&lt;CtrlCommand name&gt;\t&lt;data&gt;" in UTF-8 and is answered "OK" or "ERR".
    /// </summary>
    internal sealed class ControlServer
    {
        private readonly int port_;
        private readonly Action<CtrlCommand, string> handler_;
        private TcpListener listener_;
        /// <summary>
        /// Volatile because Stop writes it on one thread while the accept thread reads it.
        /// </summary>
        private volatile bool running_;

        public ControlServer(int port, Action<CtrlCommand, string> handler)
        {
            port_ = port;
            handler_ = handler;
        }

        public bool TryStart()
        {
            try
            {
                listener_ = new TcpListener(IPAddress.Loopback, port_);
                listener_.Start();
            }
            catch (Exception)
            {
                // A bind failure, such as the port already being held, returns false and starts no
                // thread.
                listener_ = null;
                return false;
            }
            running_ = true;
            var thread = new Thread(AcceptLoop);
            // A background thread, so the accept loop does not keep the process alive at exit.
            thread.IsBackground = true;
            thread.Name = "ControlServerAccept";
            thread.Start();
            return true;
        }

        public void Stop()
        {
            running_ = false;
            try { if (listener_ != null) listener_.Stop(); } catch (Exception) { }
        }

        private void AcceptLoop()
        {
            while (running_)
            {
                TcpClient client;
                try { client = listener_.AcceptTcpClient(); }
                catch (Exception) { break; }
                ThreadPool.QueueUserWorkItem(_ => HandleConnection(client));
            }
        }

        private void HandleConnection(TcpClient client)
        {
            try
            {
                using (client)
                {
                    // A client that stays silent for 5 seconds makes ReadLine throw, and the outer
                    // catch then drops the connection.
                    client.ReceiveTimeout = 5000;
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, new UTF8Encoding(false));
                    var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.AutoFlush = true;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int tab = line.IndexOf('\t');
                        string name = tab < 0 ? line : line.Substring(0, tab);
                        // Only the first tab splits the line. "Activate" gives the name Activate
                        // and null data, while "OpenFile\tC:\m.skp" gives the data "C:\m.skp". Any
                        // later tabs stay inside the data.
                        string data = tab < 0 ? null : line.Substring(tab + 1);
                        // IsDefined with a string matches exact, case-sensitive enum names only,
                        // so a misspelled or lowercase name maps to None.
                        CtrlCommand command = Enum.IsDefined(typeof(CtrlCommand), name)
                            ? (CtrlCommand)Enum.Parse(typeof(CtrlCommand), name)
                            : CtrlCommand.None;
                        // The literal name None also lands here and is answered ERR, like any
                        // unknown name.
                        if (command == CtrlCommand.None)
                        {
                            writer.WriteLine("ERR");
                            continue;
                        }
                        // If the handler throws, the outer catch closes the connection with no
                        // reply for that line.
                        handler_(command, data);
                        writer.WriteLine("OK");
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
