/*
 * Wraps a delegate as a named action keyed by its name and account ID, and reports when it has
 * run. Execute invokes the body if one was given, clears IsActive and sets WaitHandle. Setting the
 * event releases one thread waiting on it. Because the event starts unsignaled, a waiter blocks
 * until Execute runs.
 */
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;
using NormeVio.Common;
using System.Threading;

namespace NormeVio.DomainModel.Logic
{
    public class SyncDispatcherAction
    {
        public string Name = string.Empty;
        public string TorvoviaDiskAccountID = string.Empty;
        private ActionDelegate _actionBody;

        public bool IsActive;
        /// <summary>
        /// Created unsignaled in the constructor; as an AutoResetEvent it resets itself after
        /// releasing a single waiter.
        /// </summary>
        public AutoResetEvent WaitHandle;

        public SyncDispatcherAction(string name, string torvoviaDiskAccountID, ActionDelegate actionBody)
        {
            Name = name;
            TorvoviaDiskAccountID = torvoviaDiskAccountID;
            _actionBody = actionBody;
            WaitHandle = new AutoResetEvent(false);
        }
        
        public string GetActionID()
        {
            // Joins name and account with an underscore, so "Upload" and "A1" give "Upload_A1";
            // ToString returns the same value.
            return Name + "_" + TorvoviaDiskAccountID;
        }

        public void Execute()
        {
            if (_actionBody != null)
            {
                _actionBody();
            }

            // These steps run only after the body returns normally; an exception from the body
            // leaves IsActive and the event as they were.
            IsActive = false;
            WaitHandle.Set();
        }
        
        public override string ToString()
        {
            return GetActionID();
        }
    }
}
