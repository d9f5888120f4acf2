/*
 * Bridges a browser extension's native-messaging stream to WebSocket connections. NmhTransport
 * reads length-prefixed UTF-8 JSON from standard input and raises onReceiveFromBrowser, which
 * Program wires to Protocol.Process. Protocol opens, closes or writes to WebSockets keyed by the
 * pair tab_id and id, and its socket callbacks turn socket events into JSON replies that go back
 * through NmhTransport.Send to standard output. The session list is shared between the reading
 * loop and socket callback threads, so every access to it is locked, and syncSend keeps output
 * frames from mixing. Handlers must be attached before Run, which blocks until an empty message
 * arrives and then ends the process.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

/*
avaliable add-on commands
-> {"cmd":"connect","data":"wss://localhost:8000/qweqwe123123"}
<- {"cmd":"connect"}
-> {"cmd":"disconnect"}
<- {"cmd":"disconnect"}
<- {"cmd":"error"}
-> {"cmd":"message","data":"<some string>"}
<- {"cmd":"message","data":"<some string>"}
*/
using WebSocket4Net;
using Lib;

namespace ChromeNmhTransport
{
    internal static class Log
    {
        public enum INFO_LEVEL
        {
            INF = 0,
            DBG = 1,
            WRN = 2,
            ERR = 3,
        }
        /// <summary>
        /// Only ERR-level entries reach the file; INF, DBG and WRN calls format nothing and write
        /// nothing. The file name is relative, so log.txt lands in the process's current directory,
        /// and any formatting or I/O exception is swallowed so logging can never stop message
        /// handling.
        /// </summary>
        public static void Write(INFO_LEVEL level, string format, params object[] args)
        {
            string filename = "log.txt";
            try
            {
                if (level >= INFO_LEVEL.ERR)
                {
                    string s = string.Format(format, args);
                    System.IO.File.AppendAllText(filename, level.ToString() + " : " + s + "\n");
                }
            }
            catch
            {

            }
        }
    }
    internal class Program
    {
        /// <summary>
        /// Environment.Exit ends the whole process at once, including any WebSocket threads still
        /// open, without closing their sockets.
        /// </summary>
        private static void ProgramExit()
        {
            Log.Write(Log.INFO_LEVEL.INF, "exit from application");
            System.Environment.Exit(0);
        }
        static void Main(string[] args)
        {
            try
            {
                Log.Write(Log.INFO_LEVEL.INF, "application start");

                // The two events are cross-wired so Protocol never touches standard input or
                // output directly; they must be attached before Run, because Run starts reading at
                // once and drops messages that arrive with no handler.
                Protocol protocol = new Protocol();
                protocol.onSendToBrowser += NmhTransport.Send;
                NmhTransport.onReceiveFromBrowser += protocol.Process;
                NmhTransport.onExitApplication += ProgramExit;

                NmhTransport.Run();
            }
            catch (Exception e)
            {
                Log.Write(Log.INFO_LEVEL.ERR, "application CRASHED: {0}", e.ToString());
            }
        }
    }

    internal class Protocol
    {
        /// <summary>
        /// The sender argument lets this match NmhTransport.Send's signature so that method can be
        /// attached directly.
        /// </summary>
        public delegate void onSend(object sender, string msg);

        /// <summary>
        /// One open WebSocket per pair of tab_id and id; the socket object also serves as the key
        /// the callbacks use to find their pair again.
        /// </summary>
        private class session
        {
            public int tab_id;
            public int id;
            public WebSocket ws;
        }

        private List<session> sessionList = new List<session>();
        

        /// <summary>
        /// The shape of every JSON message in both directions; besides cmd and data it carries
        /// tab_id and id, which route replies to the right tab and connection.
        /// </summary>
        private class nmhProtoMessage
        {
            public int tab_id;
            public int id;
            public string cmd;
            public string data;
        }

        public Protocol()
        {

        }

        private void AddToSessionList(int tab_id, int id, WebSocket ws)
        {
            session s = new session();
            s.tab_id = tab_id;
            s.id = id;
            s.ws = ws;
            lock (sessionList)
                sessionList.Add(s);
        }

        private void RemoveSession(session s)
        {
            lock (sessionList)
                sessionList.Remove(s);
        }

        private session GetSession(int tab_id, int id)
        {
            lock (sessionList)
                return sessionList.Find(s => s.tab_id == tab_id && s.id == id);
        }

        private session GetSession(WebSocket ws)
        {
            lock (sessionList)
                return sessionList.Find(s => s.ws == ws);
        }

        /// <summary>
        /// A value of -1 in tab_id or id acts as a wildcard: with tab_id=-1 and id=3, every session
        /// whose id is 3 matches, whatever its tab; with both -1, every session matches.
        /// </summary>
        private void ForeachSession(int tab_id, int id, Action<session> handler)
        {
            // Socket callbacks add and remove sessions on other threads, and a close can remove
            // its session at once, so the loop runs over a copy of the list.
            session[] sessions;
            lock (sessionList)
                sessions = sessionList.ToArray();
            foreach (session s in sessions)
            {
                if (s.tab_id == tab_id || tab_id == -1)
                {
                    if (s.id == id || id == -1)
                    {
                        if (handler != null)
                        {
                            handler(s);
                        }
                    }
                }
            }
        }

        #region WebSocket4Net callbacks
        /// <summary>
        /// Each callback looks its session up by socket; a null result means the session was
        /// already removed, so nothing is sent.
        /// </summary>
        private void WsOpenedCallback(object sender, EventArgs e)
        {
            session s = GetSession((WebSocket)sender);
            if (s == null)
            {
                return;
            }

            Send(s.tab_id, s.id, "connect", "");
        }
        /// <summary>
        /// The "disconnect" reply goes out before removal. After an Error callback has removed the
        /// session, a later Closed finds nothing and sends no second reply.
        /// </summary>
        private void WsClosedCallback(object sender, EventArgs e)
        {
            session s = GetSession((WebSocket)sender);
            if (s == null)
            {
                return;
            }

            Send(s.tab_id, s.id, "disconnect", "");

            RemoveSession(s);
        }
        private void WsErrorCallback(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            session s = GetSession((WebSocket)sender);
            if (s == null)
            {
                return;
            }

            Log.Write(Log.INFO_LEVEL.ERR, "(error from web socket): {0}", e.Exception.Message);

            Send(s.tab_id, s.id, "error", "error from web socket");

            RemoveSession(s);
        }
        private void WsMessageReceivedCallback(object sender, MessageReceivedEventArgs e)
        {
            session s = GetSession((WebSocket)sender);
            if (s == null)
            {
                return;
            }

            Send(s.tab_id, s.id, "message", e.Message);
        }
        #endregion

        /// <summary>
        /// Every reply to the browser passes through here, both direct answers from Process and
        /// events from socket callback threads, so it can run on several threads at once.
        /// </summary>
        private void Send(int tab_id, int id, string cmd, string data)
        {
            nmhProtoMessage msg = new nmhProtoMessage();
            msg.tab_id = tab_id;
            msg.id = id;
            msg.cmd = cmd;
            msg.data = data;

            Log.Write(Log.INFO_LEVEL.INF, "output packet before serialize tab_id={0}; id={1}; cmd={2}; data={3}", msg.tab_id, msg.id, msg.cmd, msg.data);
            string output_json = Json.JsonConvert.Serialize(msg, false);
            Log.Write(Log.INFO_LEVEL.DBG, "output message {0}", output_json);

            if (onSendToBrowser != null)
            {
                onSendToBrowser(this, output_json);
            }
        }

        public event onSend onSendToBrowser;

        /// <summary>
        /// Called on the reading loop's thread for each framed message. A message that fails to
        /// deserialize is logged and dropped with no reply, because its tab_id and id are unknown.
        /// </summary>
        public void Process(string msg)
        {
            Log.Write(Log.INFO_LEVEL.INF, "input message {0}", msg);

            nmhProtoMessage obj;
            try
            {
                obj = Json.JsonConvert.Deserialize<nmhProtoMessage>(msg);
            }
            catch (Exception e)
            {
                Log.Write(Log.INFO_LEVEL.ERR, "(deserialize JSON) exception: {0}", e.ToString());
                return;
            }
            Log.Write(Log.INFO_LEVEL.DBG, "input message after deserialize tab_id={0}; id={1}; cmd={2}; data={3}", obj.tab_id, obj.id, obj.cmd, obj.data);

            switch (obj.cmd)
            {
                case "connect":
                    {
                        try
                        {
                            // A repeated connect for an open pair gets the same "connect" reply
                            // and leaves the existing socket untouched.
                            if (GetSession(obj.tab_id, obj.id) != null)
                            {
                                // проверка на то, что данная Web-Socket сессия под данным номером tab_id и id не была открыта.
                                Log.Write(Log.INFO_LEVEL.WRN, "(connect) session tab_id={0} id={1} is established", obj.tab_id, obj.id);
                                Send(obj.tab_id, obj.id, "connect", "");
                                return;
                            }

                            // If this constructor throws, no session has been added yet; the catch
                            // then passes null to RemoveSession, and List.Remove(null) simply
                            // finds nothing.
                            WebSocket ws = new WebSocket(obj.data);

                            ws.Opened += WsOpenedCallback;
                            ws.Closed += WsClosedCallback;
                            ws.Error += WsErrorCallback;
                            ws.MessageReceived += WsMessageReceivedCallback;

                            // The session is added before Open, so a callback that fires at once
                            // finds it.
                            AddToSessionList(obj.tab_id, obj.id, ws);

                            ws.Open();

                            Log.Write(Log.INFO_LEVEL.INF, "(connect) [tab_id={0}, id={1}] open session", obj.tab_id, obj.id);
                        }
                        catch (Exception e)
                        {
                            Log.Write(Log.INFO_LEVEL.ERR, "(connect) [tab_id={0}, id={1}] exception: {2}", obj.tab_id, obj.id, e.ToString());
                            // If Open throws, the session added for it is removed.
                            RemoveSession(GetSession(obj.tab_id, obj.id));
                            Send(obj.tab_id, obj.id, "error", "connection fail");
                        }
                    }
                    break;
                case "disconnect":
                    {
                        try
                        {
                            // Close only starts the shutdown; the session is removed and
                            // "disconnect" is sent later by WsClosedCallback. An exception from
                            // any Close stops the loop and produces one "error" reply for the
                            // whole request.
                            ForeachSession(obj.tab_id, obj.id, _s =>
                            {
                                Log.Write(Log.INFO_LEVEL.INF, "(disconnect) [tab_id={0}, id={1}] close session", obj.tab_id, obj.id);
                                _s.ws.Close();
                            });
                        }
                        catch(Exception e)
                        {
                            Log.Write(Log.INFO_LEVEL.ERR, "(disconnect) [tab_id={0}, id={1}] exception: {2}", obj.tab_id, obj.id, e.ToString());
                            Send(obj.tab_id, obj.id, "error", "disconnection fail");
                        }
                    }
                    break;
                case "message":
                    {
                        try
                        {
                            // With wildcards, the same data goes to every matching socket; if no
                            // session matches, the message is dropped with no reply.
                            ForeachSession(obj.tab_id, obj.id, _s =>
                            {
                                // отправка сообщения через web socket
                                _s.ws.Send(obj.data);
                            });
                        }
                        catch (Exception e)
                        {
                            Log.Write(Log.INFO_LEVEL.ERR, "(message) [tab_id={0}, id={1}] exception: {2}", obj.tab_id, obj.id, e.ToString());
                            Send(obj.tab_id, obj.id, "error", "messaging fail");
                        }
                    }
                    break;
                default:
                    {
                        Log.Write(Log.INFO_LEVEL.WRN, "({0}) unknown command", obj.cmd);
                    }
                    break;
            }
        }
    }

    internal static class NmhTransport
    {
        private static object syncSend = new object();

        /// <summary>
        /// The header is read to completion even when it arrives split across reads. If standard
        /// input closes before any byte arrives, the header stays zero, length is 0, and an empty
        /// string is returned.
        /// </summary>
        private static string Receive()
        {
            Stream stdin = Console.OpenStandardInput();
            byte[] bytes = new byte[4];
            // The 4-byte header is read as little-endian only on a little-endian machine, matching
            // how Send writes it. Reads until the 4 bytes are in or standard input is closed.
            int got = 0, count;
            while (got < bytes.Length && (count = stdin.Read(bytes, got, bytes.Length - got)) > 0)
                got += count;
            // For example, header bytes 05 00 00 00 give length 5, and the loop below then reads
            // exactly 5 bytes.
            int length = BitConverter.ToInt32(bytes, 0);

            MemoryStream data = new MemoryStream();
            byte[] buffer = new byte[4096];
            // A negative length is treated as 0, so a bad header yields an empty string rather
            // than an endless read.
            int remaining = Math.Max(length, 0);
            while (remaining > 0)
            {
                int read = stdin.Read(buffer, 0, Math.Min(buffer.Length, remaining));
                if (read <= 0)
                {
                    // Input that closes in mid-message ends the loop early, and the bytes already
                    // read are decoded as they are.
                    break;
                }
                data.Write(buffer, 0, read);
                remaining -= read;
            }
            string input = Encoding.UTF8.GetString(data.GetBuffer(), 0, (int)data.Length);

            return input;
        }

        public delegate void onReceive(string msg);
        public delegate void onExit();

        public static event onReceive onReceiveFromBrowser;
        public static event onExit onExitApplication;

        /// <summary>
        /// The lock keeps the four header bytes and the body of one message together when socket
        /// callbacks on different threads send at the same time.
        /// </summary>
        public static void Send(object sender, string msg)
        {
            Stream output = null;
            int size;

            lock (syncSend)
            {
                output = Console.OpenStandardOutput();

                byte[] data = Encoding.UTF8.GetBytes(msg);
                // The length counts UTF-8 bytes, not characters, so a message with multi-byte
                // characters gets the byte count the reader expects.
                size = data.Length;
                // The header is written low byte first whatever the machine's byte order; a size
                // of 300 becomes 2C 01 00 00.
                output.WriteByte((byte)(size));
                output.WriteByte((byte)(size >> 8));
                output.WriteByte((byte)(size >> 16));
                output.WriteByte((byte)(size >> 24));

                for (int i = 0; i < size; i++)
                {
                    output.WriteByte(data[i]);
                }
            }
        }

        /// <summary>
        /// Each pass handles one framed message. An empty result, whether from a zero-length frame
        /// or closed input, raises onExitApplication and leaves the loop.
        /// </summary>
        public static void Run()
        {
            string line = "";
            while (true)
            {
                line = Receive();
                if (string.IsNullOrEmpty(line))
                {
                    if (onExitApplication != null)
                    {
                        onExitApplication();
                    }
                    break;
                }
                else
                {
                    if (onReceiveFromBrowser != null)
                    {
                        onReceiveFromBrowser(line);
                    }
                }
            }
        }
    }
}
