namespace Lib
{
    /// <summary>
    /// A message of a given type with its data, sent to the page with its meta information.
    /// </summary>
    public class CallMessage<T1, T2>
    {
        public T1 type;
        public T2 data;

        public CallMessage(T1 type, T2 data)
        {
            this.type = type;
            this.data = data;
        }
    }

    /// <summary>
    /// The data of an event call: its channel, its name and its arguments.
    /// </summary>
    public class CallData<T1, T2, T3>
    {
        public T1 channelName;
        public T2 eventName;
        public T3 data;

        public CallData(T1 channelName, T2 eventName, T3 data)
        {
            this.channelName = channelName;
            this.eventName = eventName;
            this.data = data;
        }
    }
}
