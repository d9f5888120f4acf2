/*
 * Collects meeting events for one conversation and posts them as a batch to the server. Point
 * events go straight into the event list; start events wait on a per-name stack until EndEvent
 * pops the latest one and adds both with a shared id. Upload also flushes starts that are still
 * unmatched, converts everything with toJSON, clears the list and posts on a new thread. Every
 * event carries the conversation id and the user's uuid as its source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;

using Json;
using Lib;

namespace Plugin.VideoCallService
{
    class MeetingServerEventLogger
    {
        String uuid;
        String sid;
        String conversationId;
        String domain;

        List<MeetingServerEvent> events;
        /// <summary>
        /// Pending start events by name; a stack, so nested starts of one name pair last-in,
        /// first-out.
        /// </summary>
        Dictionary<String, Stack<MeetingServerEvent>> eventStack;
        
        public MeetingServerEventLogger(String uuid, String sid, String conversationId, String domain)
        {
            this.uuid = uuid;
            this.sid = sid;
            this.conversationId = conversationId;
            this.domain = domain;
            this.events = new List<MeetingServerEvent>();
            this.eventStack = new Dictionary<string, Stack<MeetingServerEvent>>();
        }

        private MeetingServerEvent StandardEvent(String name)
        {
            // Fills the fields shared by every event: conversation id and uuid as Src.
            return new MeetingServerEvent(name) { ConversationId = conversationId, Src = uuid };
        }

        /// <summary>
        /// Записать событие-точку
        /// </summary>
        public MeetingServerEvent PointEvent(String name)
        {
            MeetingServerEvent item = StandardEvent(name);
            item.StartTime = DateTime.UtcNow;
            item.IsPoint = true;
            events.Add(item);
            return item;
        }

        /// <summary>
        /// Записать событие Начала выполнения
        /// </summary>
        public MeetingServerEvent StartEvent(String name)
        {
            return StartEvent(name, null);
        }

        /// <summary>
        /// Записать событие Конца выполнения
        /// </summary>
        public MeetingServerEvent EndEvent(String name)
        {
            return EndEvent(name, null);
        }

        /// <summary>
        /// Записать событие Начала выполнения
        /// </summary>
        public MeetingServerEvent StartEvent(String name, JsonObject data)
        {
            MeetingServerEvent item = StandardEvent(name);
            item.StartTime = DateTime.UtcNow;
            item.StartPointContent = data;
            if (!eventStack.ContainsKey(name))
                eventStack.Add(name, new Stack<MeetingServerEvent>());
            // For StartEvent("a") twice and then EndEvent("a"), the end pairs with the second
            // start; the first stays pending.
            eventStack[name].Push(item);
            return item;
        }

        /// <summary>
        /// Записать событие Конца выполнения
        /// </summary>
        public MeetingServerEvent EndEvent(String name, JsonObject data)
        {
            MeetingServerEvent item = StandardEvent(name);
            item.EndTime = DateTime.UtcNow;
            item.EndPointContent = data;
            // An end with no pending start is still recorded, keeping its own fresh id and with no
            // start time.
            if (eventStack.ContainsKey(name) && eventStack[name].Count > 0)
            {
                MeetingServerEvent startEvent = eventStack[name].Pop();
                events.Add(startEvent);
                item.Id = startEvent.Id;
            }
            events.Add(item);
            return item;
        }

        private void UploadInner(Object _data)
        {
            try
            {
                JsonObject requestObject = new JsonObject();
                requestObject.Add("type", "insertIntoEvent");
                // The thread argument must be the JsonArray built by Upload; the payload is the
                // event list under "content" with type "insertIntoEvent".
                requestObject.Add("content", (JsonArray)_data);

                String url = domain + "/webrtc/report";
                String requestString = JsonConvert.Serialize(requestObject);
                Log.WriteDebug("Upload MeetingServer Events. " + requestString);
                Byte[] data = Encoding.UTF8.GetBytes(requestString);
                Uri uri = new Uri(url);
                Lib.Net.TorvoviaHttpRequest webRequest = Lib.Net.TorvoviaHttpRequest.Create(uri);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                webRequest.ContentLength = data.Length;
                webRequest.CookieContainer = new CookieContainer();
                // Session id and uuid go out as cookies on the report URL.
                webRequest.CookieContainer.Add(uri, new Cookie("sid", sid));
                webRequest.CookieContainer.Add(uri, new Cookie("CpsUserId", uuid));
                using (Stream requestStream = webRequest.GetRequestStream())
                    requestStream.Write(data, 0, data.Length);

                using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                using (Stream streamWeb = webResponse.GetResponseStream())
                    using (StreamReader sreader = new StreamReader(streamWeb))
                    {
                        sreader.ReadToEnd();
                        // A status other than OK is turned into an exception so the catch below
                        // logs it; nothing is retried.
                        if (webResponse.StatusCode != HttpStatusCode.OK)
                            throw new Exception("Status code = " + webResponse.StatusCode);
                    }
            }
            catch (Exception e)
            {
                Log.WriteError("Upload MeetingServer Events. " + e);
            }
        }

        public void Upload()
        {
            // Without domain, sid and uuid nothing is sent, and collected events stay in the list
            // for a later call.
            if (domain == null || domain.Length <= 0 || sid == null || sid.Length <= 0 || uuid == null || uuid.Length <= 0)
                return;

            JsonArray uploadData = new JsonArray();
            var tmpArray = new Stack<MeetingServerEvent>[eventStack.Count];
            eventStack.Values.CopyTo(tmpArray, 0);
            // Unmatched starts are copied into the batch, newest first as Stack.ToArray returns
            // them. The stacks are not emptied, so a later EndEvent can still pop those starts.
            foreach (var stack in tmpArray)
                events.AddRange(stack.ToArray());
            foreach (MeetingServerEvent item in events)
                uploadData.Add(item.toJSON());
            // The list is cleared before the send, so events are not kept for a retry if the post
            // fails.
            events.Clear();

            // The post runs on its own thread, and Upload returns before the request completes.
            new Thread(UploadInner).Start(uploadData);
        }
    }
}
