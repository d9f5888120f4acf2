// Stand-in for the plug-in service WorkplaceService (the update server delivers it; the launcher asks
// for 1.0.0.8, which it reads with its API 7 as 1.0.7.8; its statuses come from the sites), written
// for this project with only the members the launcher calls.
// The work statuses are read from statuses.json beside the DLL (an array of Lib.WorkplaceStatusInfo;
// the one marked IsCurrent is every account's status until SetStatusAsync chooses another). The
// list goes out as sfa_workplace_statuses_list_changed when the service starts and when an account
// is updated; a chosen status is kept per account in memory and announced as
// sfa_workplace_status_changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Json;
using Lib;

namespace Plugin
{
    public class WorkplaceService : ISBISService
    {
        private readonly List<WorkplaceStatusInfo> _Statuses = new List<WorkplaceStatusInfo>();
        private readonly Dictionary<AccountID, WorkplaceStatusInfo> _Saved = new Dictionary<AccountID, WorkplaceStatusInfo>();

        public WorkplaceService(JsonObject Params)
        {
        }

        public override void Init()
        {
            string file = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "statuses.json");
            foreach (IJsonType status in new JsonParser(new StringReader(File.ReadAllText(file)), false).ParseArray())
                _Statuses.Add(JsonConvert.Deserialize<WorkplaceStatusInfo>(status));
            Subscribe("account_updated", _AccountUpdated);
            _RaiseStatusesList(null);
        }

        public WorkplaceStatusInfo GetSavedWorkplaceStatus(AccountID accountId)
        {
            lock (_Saved)
            {
                WorkplaceStatusInfo status;
                if (_Saved.TryGetValue(accountId, out status))
                    return status;
            }
            // Ни одного статуса не отмечено текущим: статус неизвестен, как при обрыве связи.
            return _Statuses.FirstOrDefault(s => s.IsCurrent) ?? new WorkplaceStatusInfo(-1, "", "", false);
        }

        /// <summary>
        /// The folder that groups the statuses of this working state, shown when accounts differ.
        /// </summary>
        public WorkplaceStatusInfo GetFolderWorkplaceStatus(AccountID accountId, bool isWorking)
        {
            return _Statuses.First(s => s.IsFolder && s.IsWorking == isWorking);
        }

        public void SetStatusAsync(int statusId, AccountID accountId)
        {
            Log.WriteDebug(string.Format("SetStatusAsync({0}, {1})", statusId, accountId));
            WorkplaceStatusInfo status = _Statuses.First(s => s.Id == statusId);
            lock (_Saved)
            {
                _Saved[accountId] = status;
            }
            // The launcher calls from its UI thread, which its handler of the event waits for: the
            // event goes out on another thread, so that the call answers first.
            ThreadPool.QueueUserWorkItem(state =>
                RaiseEvent("sfa_workplace_status_changed", new JsonObject { { "AccountID", accountId.ToString() }, { "Id", statusId } }));
        }

        private void _AccountUpdated(JsonObject account)
        {
            _RaiseStatusesList(((JsonString)account["AccountID"]).Value);
        }

        private void _RaiseStatusesList(string accountId)
        {
            var statuses = new JsonArray();
            foreach (WorkplaceStatusInfo status in _Statuses)
                statuses.Add(JsonConvert.Serialize(status));
            var eventInfo = new JsonObject { { "AccountStatuses", statuses } };
            if (accountId != null)
                eventInfo.Add("AccountID", accountId);
            RaiseEvent("sfa_workplace_statuses_list_changed", eventInfo);
        }
    }
}
