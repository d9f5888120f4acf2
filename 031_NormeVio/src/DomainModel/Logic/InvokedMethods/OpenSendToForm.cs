/*
 * Handles an invoked event by passing its JSON info to the plugin's global context, which shows
 * the send-to form. Execute ignores event_type and always returns null.
 */
using NormeVio.Common;
using Json;
using NormeVio.DomainModel.Models.Common;
using NormeVio.DomainModel.Data;
using NormeVio.DomainModel.Logic.SyncTaskExecutors;
using NormeVio.DomainModel.Models;
using System.Windows.Forms;

namespace NormeVio.DomainModel.Logic.InvokedMethods
{
    public class OpenSendToForm : CheckSyncFileObject
    {
        public override object Execute(string event_type, JsonObject event_info)
        {
            NormeVio.DomainModel.TORVOVIAPluginGlobalContext.Instance.ShowSendToForm(event_info);
            return null;
        }
    }
}
