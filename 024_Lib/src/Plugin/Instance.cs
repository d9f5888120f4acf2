using System.Security;
using System.Security.Permissions;
using System.Windows.Forms;
using Lib;
using Lib.Notifications;

namespace Plugin
{
    /// <summary>
    /// Обработчик события уполномочивающем(принимающим следующую обработку) плагин хоста.
    /// </summary>
    /// <param name="eventInfo"></param>
    public delegate void AcceptEventHandler(Json.JsonObject eventInfo);
}
