using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using NormeVio.Properties;
using QuadeBex;

namespace NormeVio.Common
{
    /// <summary>
    /// Shortcuts of the accounts' sync folders: one in the user's SendTo folder, which hands the
    /// sent files to GaldeRa.exe /sendto, and one in the Explorer Links folder. A link is named
    /// after its account: the bare product name while one account syncs, "product full name"
    /// otherwise. Links are written through the shell's WScript.Shell object; where the system
    /// has none, or no such folders, there are no links.
    /// </summary>
    public static class IconHelper
    {
        /// <summary>
        /// The language of a link name that was found.
        /// </summary>
        public enum Language
        {
            Undefined
        }

        private const string ProductName = "СБИС.Диск";

        private const string LinkExtension = ".lnk";

        public static readonly string IconProgramPath = Path.Combine(BaseIconOverlayHandler.DefaultPath, "Program.ico");

        public static readonly string IconDiskPath = Path.Combine(BaseIconOverlayHandler.DefaultPath, "TorvoviaDiskIcon.ico");

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr ILCreateFromPathW(string path);

        [DllImport("shell32.dll")]
        public static extern void ILFree(IntPtr pidl);

        [DllImport("shell32.dll")]
        public static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, IntPtr apidl, uint flags);

        private static string SendToFolder
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.SendTo); }
        }

        private static string LinksFolder
        {
            get
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return string.IsNullOrEmpty(profile) ? string.Empty : Path.Combine(profile, "Links");
            }
        }

        /// <summary>
        /// The link folders that exist on this system.
        /// </summary>
        private static List<string> LinkFolders
        {
            get
            {
                return new List<string>(new[] { SendToFolder, LinksFolder }).FindAll(c => !string.IsNullOrEmpty(c) && Directory.Exists(c));
            }
        }

        /// <summary>
        /// The link name of an account that shares the computer with other accounts.
        /// </summary>
        public static string GetLinkName(TORVOVIADiskAccountInfo account)
        {
            return string.Format("{0} {1}", ProductName, account.FullNameIsValid() ? account.GetFullName() : account.GetDomainUserString());
        }

        /// <summary>
        /// Writes the icons of the links into the overlay folder.
        /// </summary>
        public static bool TryToInstallFolderIcons()
        {
            try
            {
                Directory.CreateDirectory(BaseIconOverlayHandler.DefaultPath);
                SaveIcon(Resources.Program, IconProgramPath);
                SaveIcon(Resources.TorvoviaDiskIcon, IconDiskPath);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                return false;
            }
        }

        private static void SaveIcon(Icon icon, string path)
        {
            if (File.Exists(path))
                return;
            using (var stream = File.Create(path))
            {
                icon.Save(stream);
            }
        }

        /// <summary>
        /// Creates the SendTo link and the Links link of a sync folder.
        /// </summary>
        public static void CreateLinksSendTo(string syncPath, string programIconPath, string diskIconPath, string linkName, string uuid)
        {
            string sendTo = SendToFolder;
            if (!string.IsNullOrEmpty(sendTo) && Directory.Exists(sendTo))
            {
                string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GaldeRa.exe");
                CreateLink(Path.Combine(sendTo, linkName + LinkExtension), program, string.Format("/sendto \"{0}\"", syncPath), programIconPath);
            }
            string links = LinksFolder;
            if (!string.IsNullOrEmpty(links) && Directory.Exists(links))
                CreateLink(Path.Combine(links, linkName + LinkExtension), syncPath, string.Empty, diskIconPath);
        }

        private static void CreateLink(string linkPath, string targetPath, string arguments, string iconPath)
        {
            try
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null)
                    return;
                object shell = Activator.CreateInstance(shellType);
                object link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { linkPath });
                Type linkType = link.GetType();
                linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { targetPath });
                linkType.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { arguments });
                linkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { iconPath });
                linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        /// <summary>
        /// Gives the links of an account a new name.
        /// </summary>
        public static void RenameLNK(string oldName, string newName, string uuid)
        {
            if (oldName == newName)
                return;
            foreach (string folder in LinkFolders)
            {
                string oldPath = Path.Combine(folder, oldName + LinkExtension);
                string newPath = Path.Combine(folder, newName + LinkExtension);
                try
                {
                    if (File.Exists(oldPath) && !File.Exists(newPath))
                        File.Move(oldPath, newPath);
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.Write(ex);
                }
            }
        }

        /// <summary>
        /// True when a link of that name exists.
        /// </summary>
        public static bool IsExists(bool singleAccount, string linkName, out Language language)
        {
            language = Language.Undefined;
            return LinkFolders.Exists(c => File.Exists(Path.Combine(c, linkName + LinkExtension)));
        }

        /// <summary>
        /// True when a link folder lacks the link of that name, so the links must be made again.
        /// </summary>
        public static bool IsNeedUdpateVersionLink(string linkName, bool singleAccount)
        {
            return LinkFolders.Exists(c => !File.Exists(Path.Combine(c, linkName + LinkExtension)));
        }

        /// <summary>
        /// Deletes the links of an account. When one other account keeps links, its links take
        /// the bare product name.
        /// </summary>
        public static void DeleteShortcutIcons(string torvoviaDiskAccountID, TORVOVIADiskAccountInfo account, List<TORVOVIADiskAccountInfo> accountsWithLinks)
        {
            if (account == null || string.IsNullOrEmpty(account.NameLink))
                return;
            foreach (string folder in LinkFolders)
                FileHelper.DeleteFile(Path.Combine(folder, account.NameLink + LinkExtension));
            account.NameLink = null;

            var others = accountsWithLinks.FindAll(c => c != account && c.TORVOVIADiskAccountID() != torvoviaDiskAccountID);
            if (others.Count == 1)
            {
                RenameLNK(others[0].NameLink, ProductName, others[0].UUID);
                others[0].NameLink = ProductName;
            }
        }

        /// <summary>
        /// Deletes every link of the product.
        /// </summary>
        public static void DeleteOldShortCutIcons()
        {
            foreach (string folder in LinkFolders)
                foreach (string link in Directory.GetFiles(folder, ProductName + "*" + LinkExtension))
                    FileHelper.DeleteFile(link);
        }

        /// <summary>
        /// Removes the links and their icons.
        /// </summary>
        public static void UnInstall()
        {
            try
            {
                DeleteOldShortCutIcons();
                FileHelper.DeleteFile(IconProgramPath);
                FileHelper.DeleteFile(IconDiskPath);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }
    }
}
