// Stand-in for the meeting server's endpoints on the sites, written for this project: what
// VideoCallService (036) posts to https://<domain>/webrtc/message and /webrtc/report.
using System;
using System.Collections.Generic;
using System.Text;
using Json;

namespace AuthServer
{
    /// <summary>
    /// A POST to /webrtc/message or /webrtc/report is recorded (and printed) and answered 200 {};
    /// a GET of the same path gives the bodies posted there so far, as a JSON array of strings.
    /// </summary>
    internal static class WebRtc
    {
        private static readonly Dictionary<string, List<string>> _Received = new Dictionary<string, List<string>>();

        public static int Serve(string method, string path, byte[] body, out string answer)
        {
            lock (_Received)
            {
                List<string> received;
                if (!_Received.TryGetValue(path, out received))
                {
                    _Received[path] = received = new List<string>();
                }
                if (method == "POST")
                {
                    string text = Encoding.UTF8.GetString(body);
                    received.Add(text);
                    Console.WriteLine(path + " " + text);
                    answer = "{}";
                    return 200;
                }
                var list = new JsonArray();
                foreach (string text in received)
                {
                    list.Add(new JsonString(text));
                }
                answer = JsonConvert.Serialize(list);
                return 200;
            }
        }
    }
}
