/*
 * Connects script calls to the Informer. StartCall shows or reuses a form for the given JSON,
 * names a message channel after the form's id, and returns id, channel and owner flag. Only the
 * call that created the form subscribes to its results, and it re-raises each one through OnEvent
 * with that channel name. EndCall closes a form by the id a caller got from StartCall. Both
 * methods log and swallow exceptions; StartCall then returns null.
 */
using System;

using Lib;
using Json;

namespace Plugin.VideoCallService
{
    class JavaScriptListener
    {
        public event EventHandler<JavaScriptListenerEventArgs> OnEvent;
        /// <summary>
        /// Shares the process-wide Informer, so every listener sees the same set of forms.
        /// </summary>
        private Informer _Informer = Informer.Instance;

        public JavaScriptListener()
        {
            Log.WriteDebug("Constructor");
        }

        public JsonObject StartCall(JsonObject data)
        {
            try
            {
                //Создаем или получаем форму(с этой информацией идет обработка в дальнейшем)
                Log.WriteDebug(Json.JsonConvert.Serialize(data));
                Log.WriteDebug("Создаем и показываем форму");
                FormInfo info = _Informer.Show(data);
                Log.WriteDebug("Форма с id=" + info.Id + ", owner=" + info.Owner + " создана");
                // The id is the configuration hash, so callers that reuse one form get the same
                // channel; for id "abc" the channel is "VideoCallService_abc".
                String channelId = "VideoCallService_" + info.Id; //Канал по которому будет идти обмен событиями формы
                Log.WriteDebug("Сформирован канал для сообщений " + channelId);

                // Only the creating call subscribes, so each form result is raised once on
                // OnEvent, not once per caller that reused the form.
                if (info.Owner)
                {
                    //Если форму создает наш запрос - подпишемся на события формы
                    Log.WriteDebug("Owner=true, подписываемся на событие OnResult");
                    info.Form.OnResult += delegate(object sender, InformerEventArgs parameters)
                    {
                        Log.WriteDebug("Событие от формы " + parameters.EventName);
                        if (OnEvent != null)
                        {
                            Log.WriteDebug("Событие от формы. Уведомляем о событии " + parameters.EventName + " через канал " + channelId);
                            // Event data becomes the argument list: none when EventData is null,
                            // otherwise one string element.
                            OnEvent(sender, new JavaScriptListenerEventArgs(channelId, parameters.EventName, parameters.EventData == null ? new object[]{} : new object[]{parameters.EventData}));
                        }
                    };
                }

                //Отдаем информацию про созданную форму
                JsonObject resultData = new JsonObject() { { "id", info.Id }, { "channel", channelId }, { "owner", info.Owner } };

                return resultData;
            }
            catch (Exception e) { Lib.Log.WriteError(e.ToString()); return null; }
        }

        public void EndCall(JsonObject data)
        {
            try
            {
                Log.WriteDebug(Json.JsonConvert.Serialize(data));
                //Закрываем уведомление
                if (data.ContainsKey("id"))
                {
                    Log.WriteDebug("Закрываем уведомление " + (String)(JsonString)data["id"]);
                    // The id must be a JSON string; another type throws on the cast and is only
                    // logged. An id that is unknown or already expired from the Informer is
                    // ignored.
                    _Informer.Close((String)(JsonString)data["id"]);
                    Log.WriteDebug("Уведомление " + (String)(JsonString)data["id"] + " успешно закрыто");
                }
            }
            catch (Exception e) { Lib.Log.WriteError(e.ToString()); }
        }
    }

    #region EventArgs
    public class JavaScriptListenerEventArgs : EventArgs
    {
        public String ChannelName { get; set; }
        public String EventName { get; set; }
        public object[] Data { get; set; }
        public JavaScriptListenerEventArgs(String channelName, String eventName, object[] data)
        {
            ChannelName = channelName;
            EventName = eventName;
            Data = data;
        }
    }
    #endregion
}
