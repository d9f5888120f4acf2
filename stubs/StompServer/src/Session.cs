// Stand-in for the sites' STOMP endpoint, written for this project: one SockJS session and the STOMP
// frames that 034's StompClient sends on it (CONNECT, SUBSCRIBE with a receipt, UNSUBSCRIBE, DISCONNECT).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Json;

namespace StompServer
{
    /// <summary>
    /// A SockJS session: what the client sends comes in through Receive, the SockJS frames for it
    /// ("o", "a[...]", "c[...]") wait in the outbox until its transport takes them. Sessions are kept
    /// by the id of the session URL, so xhr_send finds the session of an xhr_streaming or xhr request.
    /// </summary>
    internal class Session
    {
        private static readonly Dictionary<string, Session> _Sessions = new Dictionary<string, Session>();
        private static int _MessageId;

        /// <summary>Subscription id to destination, e.g. "/exchange/torvovia.test:hash".</summary>
        private readonly Dictionary<string, string> _Subscriptions = new Dictionary<string, string>();
        private readonly BlockingCollection<string> _Outbox = new BlockingCollection<string>();
        private readonly string _Id;

        private Session(string id)
        {
            _Id = id;
            _Outbox.Add("o");
        }

        public bool Closed { get; private set; }

        /// <summary>The session of this id; a new one (with its open frame waiting) if there is none.</summary>
        public static Session Open(string id)
        {
            lock (_Sessions)
            {
                Session session;
                if (!_Sessions.TryGetValue(id, out session))
                {
                    session = new Session(id);
                    _Sessions.Add(id, session);
                }
                return session;
            }
        }

        public static Session Find(string id)
        {
            lock (_Sessions)
            {
                Session session;
                _Sessions.TryGetValue(id, out session);
                return session;
            }
        }

        /// <summary>
        /// Sends a MESSAGE with this event-type and body to every subscription whose destination is
        /// the channel, or ends with ":" and the channel (the user hash of "/exchange/host:hash").
        /// Returns how many subscriptions got it.
        /// </summary>
        public static int Publish(string channel, string eventType, string body)
        {
            List<Session> sessions;
            lock (_Sessions)
            {
                sessions = _Sessions.Values.ToList();
            }
            int delivered = 0;
            foreach (Session session in sessions)
            {
                List<KeyValuePair<string, string>> subscriptions;
                lock (session._Subscriptions)
                {
                    subscriptions = session._Subscriptions.Where(s => s.Value == channel || s.Value.EndsWith(":" + channel)).ToList();
                }
                foreach (KeyValuePair<string, string> subscription in subscriptions)
                {
                    session._Send("MESSAGE", body, "destination", subscription.Value, "subscription", subscription.Key,
                        "message-id", "m-" + Interlocked.Increment(ref _MessageId), "event-type", eventType);
                    delivered++;
                }
            }
            return delivered;
        }

        /// <summary>The next SockJS frame for the client, or "h" (heartbeat) after the wait.</summary>
        public string Take(int waitMs)
        {
            string frame;
            return _Outbox.TryTake(out frame, waitMs) ? frame : "h";
        }

        /// <summary>One message of the client: a JSON array of STOMP frames.</summary>
        public void Receive(string message)
        {
            foreach (IJsonType frame in new JsonParser(new StringReader(message), false).ParseArray())
            {
                _OnFrame(((JsonString)frame).Value);
            }
        }

        /// <summary>The transport is gone: the session is forgotten.</summary>
        public void Close()
        {
            Closed = true;
            lock (_Sessions)
            {
                _Sessions.Remove(_Id);
            }
        }

        private void _OnFrame(string frame)
        {
            // A frame of line breaks alone is the client's heartbeat.
            frame = frame.TrimStart('\r', '\n').TrimEnd('\0');
            if (frame.Length == 0)
            {
                return;
            }
            int end = frame.IndexOf("\n\n");
            string[] lines = (end < 0 ? frame : frame.Substring(0, end)).Split('\n');
            var headers = new Dictionary<string, string>();
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && !headers.ContainsKey(line.Substring(0, colon)))
                {
                    headers.Add(line.Substring(0, colon), line.Substring(colon + 1));
                }
            }
            string value;
            switch (lines[0])
            {
                case "CONNECT":
                case "STOMP":
                    _Send("CONNECTED", "", "version", "1.1", "heart-beat", "0,0");
                    break;
                case "SUBSCRIBE":
                    lock (_Subscriptions)
                    {
                        _Subscriptions[headers["id"]] = headers["destination"];
                    }
                    break;
                case "UNSUBSCRIBE":
                    lock (_Subscriptions)
                    {
                        _Subscriptions.Remove(headers["id"]);
                    }
                    break;
            }
            if (headers.TryGetValue("receipt", out value))
            {
                _Send("RECEIPT", "", "receipt-id", value);
            }
            if (lines[0] == "DISCONNECT")
            {
                _Outbox.Add("c[3000,\"Go away!\"]");
            }
        }

        /// <summary>A STOMP frame to the client, as a SockJS "a" frame.</summary>
        private void _Send(string command, string body, params string[] headers)
        {
            var frame = new StringBuilder(command).Append('\n');
            for (int i = 0; i < headers.Length; i += 2)
            {
                frame.Append(headers[i]).Append(':').Append(headers[i + 1]).Append('\n');
            }
            frame.Append('\n').Append(body).Append('\0');
            _Outbox.Add("a[" + JsonString.Enquote(frame.ToString()) + "]");
        }
    }
}
