/*
 * Holds one meeting event record and turns it into a JSON object for upload. Each instance gets a
 * fresh GUID as its id, which MeetingServerEventLogger overwrites on an end event so it shares the
 * id of its matching start. toJSON writes only fields that are set: null or empty strings, null
 * times and false flags are left out, and times become millisecond counts.
 */
using System;

using Json;

namespace Plugin.VideoCallService
{
    public class MeetingServerEvent
    {
        string id;
        string name;
        string conversationId;
        DateTime? startTime;
        DateTime? endTime;
        string src;
        string dst;
        string parent;
        JsonObject startPointContent;
        JsonObject endPointContent;
        string connectionId;
        bool isPoint;
        bool isError;

        public string Id { get { return id; } set { id = value; } }
        public string Name { get { return name; } set { name = value; } }
        public string ConversationId { get { return conversationId; } set { conversationId = value; } }
        public DateTime? StartTime { get { return startTime; } set { startTime = value; } }
        public DateTime? EndTime { get { return endTime; } set { endTime = value; } }
        public string Src { get { return src; } set { src = value; } }
        public string Dst { get { return dst; } set { dst = value; } }
        public string Parent { get { return parent; } set { parent = value; } }
        public JsonObject StartPointContent { get { return startPointContent; } set { startPointContent = value; } }
        public JsonObject EndPointContent { get { return endPointContent; } set { endPointContent = value; } }
        public string ConnectionId { get { return connectionId; } set { connectionId = value; } }
        public bool IsPoint { get { return isPoint; } set { isPoint = value; } }
        public bool IsError { get { return isError; } set { isError = value; } }

        public MeetingServerEvent(string name)
        {
            // A new random id per event; EndEvent replaces it to pair an end with its start.
            this.Id = Guid.NewGuid().ToString();
            this.Name = name;
        }

        public JsonObject toJSON()
        {
            JsonObject result = new JsonObject();
            if (id != null && id.Length > 0) { result.Add("id", id); }
            if (name != null && name.Length > 0) { result.Add("name", name); }
            if (conversationId != null && conversationId.Length > 0) { result.Add("conversationId", conversationId); }
            // Оффлайн агент не может сериализовывать и обрабатывать DateTime - поэтому вынудим этот процесс на клиента
            if (startTime != null) { result.Add("startTime", (long)((DateTime)startTime).Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds); }
            if (endTime != null) { result.Add("endTime", (long)((DateTime)endTime).Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds); }
            if (src != null && src.Length > 0) { result.Add("src", src); }
            if (dst != null && dst.Length > 0) { result.Add("dst", dst); }
            if (parent != null && parent.Length > 0) { result.Add("parent", parent); }
            // The content goes out as a serialized string, not a nested object, with each single
            // quote in that text replaced by backslash and double quote.
            if (startPointContent != null) { result.Add("startPointContent", JsonConvert.Serialize(startPointContent).Replace("'", "\\\"")); }
            if (endPointContent != null) { result.Add("endPointContent", JsonConvert.Serialize(endPointContent).Replace("'", "\\\"")); }
            if (connectionId != null && connectionId.Length > 0) { result.Add("connectionId", connectionId); }
            // Flags are written only when true; a false flag is absent from the JSON.
            if (isError) { result.Add("isError", isError); }
            if (isPoint) { result.Add("isPoint", isPoint); }
            return result;
        }
    }
}
