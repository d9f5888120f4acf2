/*
 * Holds one account's identity, credentials, personal name parts, organizations and options, and
 * gives display forms of the name. The copy constructor makes a new copy of the credentials but
 * shares the Organizations list and the Options object with the source. Sid and secret checks go
 * through Credentials and give empty or false results when parts are missing.
 */
using Json;
using Lib;
using System;
using System.Collections.Generic;

namespace Plugin.AccountService.Support
{
    internal class AccountInfo
    {
        public AccountID AccountID { get; private set; }
        public AccountCredentials Credentials { get; set; }
        public string Uuid { get; set; }
        public System.Version BlServiceVersion { get; set; }

        public string FullName
        {
            // The parts are joined with single spaces, so with all three empty the result is two
            // spaces.
            get { return string.Format("{0} {1} {2}", Surname, Name, Fathername); }
        }

        public string ShortFullName
        {
            get { return _GetShortFullName(Surname, Name, Fathername); }
        }

        public string Surname { get; set; }
        public string Name { get; set; }
        public string Fathername { get; set; }

        public List<string> Organizations { get; set; }
        public JsonObject Options { get; set; }
        public bool IsPersonalCabinet { get; set; }

        /// <summary>
        /// BlServiceVersion is not set here and stays null until assigned.
        /// </summary>
        public AccountInfo(AccountID accountID, AccountCredentials credentials, JsonObject options)
        {
            AccountID = accountID;
            Credentials = credentials;
            Uuid = string.Empty;
            Surname = string.Empty;
            Name = string.Empty;
            Fathername = string.Empty;
            Organizations = new List<string>();

            Options = options;
            IsPersonalCabinet = false;
        }

        public AccountInfo(AccountInfo accountOld)
        {
            AccountID = accountOld.AccountID;
            // Credentials are copied through the AccountCredentials copy constructor.
            // Organizations and Options below are the same references as the source, so changes to
            // them show in both objects.
            Credentials = new AccountCredentials(accountOld.Credentials);
            Uuid = accountOld.Uuid;
            BlServiceVersion = accountOld.BlServiceVersion;

            Surname = accountOld.Surname;
            Name = accountOld.Name;
            Fathername = accountOld.Fathername;
            Organizations = accountOld.Organizations;

            Options = accountOld.Options;
            IsPersonalCabinet = accountOld.IsPersonalCabinet;
        }

        public string UrlToString()
        {
            return AccountID.UrlToString();
        }

        /// <summary>
        /// Returns empty when Credentials or its Sid is null, or when the conversion throws.
        /// </summary>
        public string SidToString()
        {
            try
            {
                return Credentials.Sid.SidToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        public bool IsUakExists()
        {
            if (Credentials == null || !Credentials.IsUakExists())
                return false;

            return true;
        }

        /// <summary>
        /// Adds the first letter of each non-empty part; for example "Smith", "John", "Paul" gives
        /// "Smith J.P.", with no space between the two initials.
        /// </summary>
        private string _GetShortFullName(string surname, string name, string fatherName)
        {
            string shortName = surname;

            if (!string.IsNullOrEmpty(name))
                shortName += " " + name[0] + ".";

            if (!string.IsNullOrEmpty(fatherName))
                shortName += fatherName[0] + ".";

            return shortName;
        }
    }
}
