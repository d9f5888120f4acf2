using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace QuadeBex
{
    /// <summary>
    /// The overlay handler of the disk's sync folders. Each derived handler shows its icon on the
    /// files whose state tag, as the disk client wrote it to shared memory, equals its StateTag.
    /// This base handler has no icon and no tag, and shows nothing.
    /// </summary>
    [ComVisible(true)]
    public class BaseIconOverlayHandler : IShellIconOverlayIdentifier
    {
        /// <summary>
        /// The key of the entry with the state of a whole sync folder, used for the paths that
        /// have no entry of their own.
        /// </summary>
        private const string RootKey = "ca562f134d9ce831b8306dd729fc31bf";

        /// <summary>
        /// The folder of the handlers' assemblies, icons and the file with the sync folders.
        /// </summary>
        public static readonly string DefaultPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORVOVIADisk");

        /// <summary>
        /// The sync folders, as ";path;" entries.
        /// </summary>
        public static readonly string PathToFileWithSyncFolders = Path.Combine(DefaultPath, "SyncFolders.txt");

        /// <summary>
        /// Explorer finds the overlay handlers under this key of HKLM: one subkey per handler,
        /// whose default value is the handler's class GUID.
        /// </summary>
        private const string OverlayIdentifiersKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";

        /// <summary>
        /// Regasm calls this for each handler class it registers; this base one shows nothing and
        /// gets no key.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterOverlay(Type type)
        {
            if (type == typeof(BaseIconOverlayHandler))
                return;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(OverlayIdentifiersKey + "\\" + type.Name))
                key.SetValue(string.Empty, type.GUID.ToString("B"));
        }

        [ComUnregisterFunction]
        public static void UnregisterOverlay(Type type)
        {
            Registry.LocalMachine.DeleteSubKeyTree(OverlayIdentifiersKey + "\\" + type.Name, false);
        }

        public virtual string OverlayIconFilePath
        {
            get { return DefaultPath; }
        }

        public virtual string IconName
        {
            get { return string.Empty; }
        }

        protected virtual string StateTag
        {
            get { return string.Empty; }
        }

        public int IsMemberOf(string path, uint attributes)
        {
            try
            {
                if (string.IsNullOrEmpty(StateTag))
                    return (int)HRESULT.S_FALSE;
                string common = SharedMemoryHelper.ReadSharedMemory(SharedMemoryHelper.CommonFileMapName, Marshal.PtrToStringUni);
                if (common == null)
                    return (int)HRESULT.S_FALSE;
                // The disk client makes its relative paths with backslashes (FileHelper.GetRelativePath).
                path = path.Replace('/', '\\');
                foreach (string entry in common.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Split('|');
                    string syncPath = parts[0].Replace('/', '\\').TrimEnd('\\');
                    if (parts.Length != 2 || !IsInFolder(path, syncPath))
                        continue;
                    string relativePath = path.Substring(syncPath.Length);
                    Dictionary<string, string> states = null;
                    new ParameterizedLock(2000).RunWithLock(parts[1], () =>
                        states = ConvertRawBytesToMd5HashDictionary(SharedMemoryHelper.ReadSharedMemory(parts[1], ReadRawBytes)));
                    string tag;
                    if (states == null || !(states.TryGetValue(GetKeyAsStringFromPath(relativePath), out tag) || states.TryGetValue(RootKey, out tag)))
                        return (int)HRESULT.S_FALSE;
                    return tag == StateTag ? (int)HRESULT.S_OK : (int)HRESULT.S_FALSE;
                }
            }
            catch (Exception)
            {
                // The shell must not fail on a handler: no overlay then.
            }
            return (int)HRESULT.S_FALSE;
        }

        private static bool IsInFolder(string path, string folder)
        {
            return path.Equals(folder, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);
        }

        public int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags)
        {
            iconIndex = 0;
            flags = (uint)HFLAGS.ISIOI_ICONFILE;
            string path = OverlayIconFilePath;
            if (path.Length + 1 > iconFileBufferSize)
                return unchecked((int)HRESULT.E_FAIL);
            Marshal.Copy((path + "\0").ToCharArray(), 0, iconFileBuffer, path.Length + 1);
            return (int)HRESULT.S_OK;
        }

        public int GetPriority(out int priority)
        {
            priority = 0;
            return (int)HRESULT.S_OK;
        }

        /// <summary>
        /// The key of a path relative to its sync folder: the MD5 of the path without outer
        /// separators, in lower case, as paths are on Windows.
        /// </summary>
        public static string GetKeyAsStringFromPath(string path)
        {
            return GetMd5HashOfString(path.Trim('\\').ToLowerInvariant());
        }

        /// <summary>
        /// The MD5 of the UTF-8 bytes of the string, as 32 lower-case hex digits.
        /// </summary>
        public static string GetMd5HashOfString(string value)
        {
            using (var md5 = MD5.Create())
            {
                var sb = new StringBuilder(32);
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(value)))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// The bytes of a user map: the length of what follows (4 bytes), then for each entry the
        /// 16 bytes of the MD5 key and the one ASCII character of its state tag (0 for none).
        /// </summary>
        public static byte[] ConvertMd5HashDictionaryToRawBytes(Dictionary<string, string> md5HashToStateTag)
        {
            var bytes = new byte[4 + 17 * md5HashToStateTag.Count];
            BitConverter.GetBytes(bytes.Length - 4).CopyTo(bytes, 0);
            int offset = 4;
            foreach (var pair in md5HashToStateTag)
            {
                for (int i = 0; i < 16; i++)
                    bytes[offset + i] = Convert.ToByte(pair.Key.Substring(2 * i, 2), 16);
                bytes[offset + 16] = pair.Value.Length == 0 ? (byte)0 : (byte)pair.Value[0];
                offset += 17;
            }
            return bytes;
        }

        private static byte[] ReadRawBytes(IntPtr view)
        {
            var bytes = new byte[4 + Marshal.ReadInt32(view)];
            Marshal.Copy(view, bytes, 0, bytes.Length);
            return bytes;
        }

        private static Dictionary<string, string> ConvertRawBytesToMd5HashDictionary(byte[] bytes)
        {
            if (bytes == null)
                return null;
            var result = new Dictionary<string, string>();
            for (int offset = 4; offset + 17 <= bytes.Length; offset += 17)
            {
                string key = BitConverter.ToString(bytes, offset, 16).Replace("-", "").ToLowerInvariant();
                result[key] = bytes[offset + 16] == 0 ? string.Empty : ((char)bytes[offset + 16]).ToString();
            }
            return result;
        }

        /// <summary>
        /// The sync folders listed in the file the disk client writes.
        /// </summary>
        public static IEnumerable<string> GetSyncPathsFromCommonFile()
        {
            string text = null;
            if (File.Exists(PathToFileWithSyncFolders))
                new ParameterizedLock(2000).RunWithLock(SharedMemoryHelper.MainLockKey, () => text = File.ReadAllText(PathToFileWithSyncFolders));
            return text == null ? new string[0] : text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
