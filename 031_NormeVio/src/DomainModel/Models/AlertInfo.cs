/*
 * Event data carrying a message meant for the user, optionally tied to the account it concerns.
 */
using System;
using NormeVio.Common;

namespace NormeVio.DomainModel.Models
{
    public class AlertInfo : EventArgs
    {
        public string TORVOVIADiskAccountID;
        public string UserFriendlyMessage;

        /// <summary>
        /// This overload leaves TORVOVIADiskAccountID null, for alerts not tied to one account.
        /// </summary>
        public AlertInfo(string userfriendlymessage)
        {
            UserFriendlyMessage = userfriendlymessage;
        }

        public AlertInfo(string torvoviaDiskAccountID, string userfriendlymessage)
        {
            TORVOVIADiskAccountID = torvoviaDiskAccountID;
            UserFriendlyMessage = userfriendlymessage;
        }
    }
}
