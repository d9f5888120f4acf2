/*
 * Installs and removes the Explorer shell integration: icon overlay handler assemblies, overlay
 * icon files, folder icons and a native context menu DLL. Assemblies are copied into
 * BaseIconOverlayHandler.DefaultPath and registered with the framework's Regasm. The context menu
 * DLL is registered with regsvr32. Each tool runs as a hidden process, and a nonzero exit code
 * counts as failure. Install and UnInstall run their steps in turn, keep going after a failed
 * step, return false if any step failed, and log exceptions through LogWriter. Off Windows,
 * IsSkipped makes the process-based steps print a notice instead, and overlay registration goes
 * directly through BaseIconOverlayHandler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Runtime.InteropServices;
using DormeTro;
using NormeVio.Common;
using QuadeBex;
using PritaTor;
using NormeVio.Properties;
using System.IO;
using System.Diagnostics;

namespace NormeVio.DomainModel.Logic
{
    public class COMInstaller
    {
        /// <summary>
        /// Format arguments are the parent of the System folder and the SysWoW64 or system32
        /// directory name, giving a full path to regsvr32.exe.
        /// </summary>
        public const string RegDLLTemplate = "{0}\\{1}\\regsvr32.exe";
        /// <summary>
        /// The runtime directory is prepended with no separator, so it must end in a backslash, as
        /// RuntimeEnvironment.GetRuntimeDirectory's result does.
        /// </summary>
        public const string RegAsmTemplate = "{0}Regasm.exe";
        /// <summary>
        /// /codebase records the assembly's file path in the registration; the path is quoted so
        /// spaces in it survive.
        /// </summary>
        public const string RegistrationAssemblyTemplate = "\"{0}\" /codebase";
        public const string UnRegistrationAssemblyTemplate = "\"{0}\" /unregister";
        /// <summary>
        /// True when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        public static bool CurrentUserIsAdmin()
        {
            System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);

            if (principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds start info with no window and redirected output and error streams;
        /// UseShellExecute has to be false for redirection to be allowed.
        /// </summary>
        private static ProcessStartInfo GetHiddenProcess(string path, string args = null)
        {
            ProcessStartInfo pInfo = args != null ? new ProcessStartInfo(path, args) : new ProcessStartInfo(path);
            pInfo.WindowStyle = ProcessWindowStyle.Hidden;
            pInfo.RedirectStandardOutput = true;
            pInfo.RedirectStandardError = true;
            pInfo.UseShellExecute = false;
            pInfo.CreateNoWindow = true;
            return pInfo;
        }

        /// <summary>
        /// Regasm, regsvr32, the context menu DLL and Explorer are Windows-only: elsewhere (Mono on
        /// Linux) the step is skipped and says so.
        /// </summary>
        private static bool IsSkipped(string step)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return false;
            Console.WriteLine("Skipped on this machine: " + step);
            return true;
        }

        /// <summary>
        /// Kills the explorer processes in this session, waits 2.5 seconds, and starts explorer.exe
        /// only if none has reappeared in the session meanwhile.
        /// </summary>
        public static void RestartExplorer()
        {
            if (IsSkipped("the Explorer restart"))
                return;
            // Filtering by session leaves Explorer instances of other logged-on sessions alone.
            int currentSessionID = Process.GetCurrentProcess().SessionId;

            List<Process> processes = new List<Process>(Process.GetProcessesByName("explorer"));
            processes = processes.FindAll(c => c.SessionId == currentSessionID);

            // Each process is waited on after Kill, so all are gone before the pause starts.
            foreach (Process p in processes)
            {
                p.Kill();
                p.WaitForExit();
            }

            // The pause and the re-check below keep a second Explorer from being started if one
            // has already come back in this session.
            Thread.Sleep(2500);
            processes = new List<Process>(Process.GetProcessesByName("explorer"));
            var explorer = processes.Find(c => c.SessionId == currentSessionID);
            if (explorer == null)
            {
                // SystemDirectory ends in system32, so going up one level reaches the Windows
                // folder that holds explorer.exe.
                ProcessStartInfo pInfo = GetHiddenProcess(Environment.SystemDirectory + "\\..\\explorer.exe", null);
                using (Process proc = Process.Start(pInfo))
                {
                    // Blocks until the new Explorer has finished starting and is waiting for
                    // input.
                    proc.WaitForInputIdle();
                }
            }
        }

        /// <summary>
        /// Returns whether the overlay folder DefaultPath exists.
        /// </summary>
        private static bool CheckIconPath()
        {
            FileHelper.GetAbsolutePath(((BaseIconOverlayHandler)new BrokenIconOverlayHandler()).IconName, BaseIconOverlayHandler.DefaultPath);
            return Directory.Exists(BaseIconOverlayHandler.DefaultPath);
        }

        private static void TryToCreateOverlayIconFolder()
        {
            if (!Directory.Exists(BaseIconOverlayHandler.DefaultPath))
            {
                // CreateDirectory also creates any missing parent folders of the canonical path.
                Directory.CreateDirectory(FileHelper.GetCanonicalPathFromPathString(BaseIconOverlayHandler.DefaultPath));
            }
        }

        /// <summary>
        /// An overlay handler's assembly lives under DefaultPath with its module file name; for
        /// example, a handler defined in X.dll maps to DefaultPath\X.dll.
        /// </summary>
        private static string GetAssemblyLocation(BaseIconOverlayHandler item)
        {
            string assemblyName = item.GetType().Assembly.ManifestModule.Name;
            return Path.Combine(BaseIconOverlayHandler.DefaultPath, assemblyName);
        }

        /// <summary>
        /// Попыиается удалить файлы и директорию оверлеев
        /// </summary>
        public static bool TryToDeleteDll()
        {
            try
            {
                var handlers = IconOverlayHelper.GetAllHandlers();
                foreach (var item in handlers)
                {
                    var assemblyLocation = GetAssemblyLocation(item);
                    if (File.Exists(assemblyLocation))
                    {
                        File.Delete(assemblyLocation);
                    }
                }
                // The recursive delete removes the folder and anything else left in it; any
                // failure, such as a file still in use, makes the method return false.
                Directory.Delete(BaseIconOverlayHandler.DefaultPath, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Установка иконок оверлеев, контекстного меню и всех требуемых сборок
        /// </summary>
        public static bool Install()
        {
            try
            {
                // This stays true only if every step below succeeds; a failed step does not stop
                // the later ones.
                bool resultOfInstall = true;

                // The overlay folder is ensured first, since the assemblies and icons are copied
                // into it.
                if (!CheckIconPath())
                {
                    TryToCreateOverlayIconFolder();
                }

                if (!TryToInstallIconOverlayAssemblies())
                {
                    resultOfInstall = false;
                }

                if (!TryToInstallOverlayIcons())
                {
                    resultOfInstall = false;
                }

                // Folder icons are handled by IconHelper rather than this class.
                if (!IconHelper.TryToInstallFolderIcons())
                {
                    resultOfInstall = false;
                }

                if (!TryToInstallDynamicContextMenu())
                {
                    resultOfInstall = false;
                }

                return resultOfInstall;
            }
            catch (Exception exc)
            {
                LogWriter.Instance.Write(exc);
                return false;
            }
        }

        /// <summary>
        /// Снятие с регистрации сборок оверлеев и контекстного меню
        /// </summary>
        public static bool UnInstall()
        {
            try
            {
                bool resultOfInstall = true;

                // Overlay icon files are not removed here; TryToUnInstallOverlayIcons is a
                // separate call.
                if (!TryToUnInstallIconOverlayAssemblies())
                {
                    resultOfInstall = false;
                }

                if (!TryToUnInstallDynamicContextMenu())
                {
                    resultOfInstall = false;
                }

                return resultOfInstall;
            }
            catch (Exception exc)
            {
                LogWriter.Instance.Write(exc);
                return false;
            }
        }

        /// <summary>
        /// Проводится освобождение контекстного меню.
        /// </summary>
        private static bool TryToUnInstallDynamicContextMenu()
        {
            return InstallOrUnInstallDynamicContextMenu(false);
        }

        /// <summary>
        /// Проверяет установлены ли все нужные сборки
        /// </summary>
        public static bool CheckAssembly()
        {
            try
            {
                var handlers = IconOverlayHelper.GetAllHandlers();

                // The first handler whose assembly copy is missing from DefaultPath makes the
                // result false; an empty handler set gives true.
                foreach (var item in handlers)
                {
                    var assemblyLocation = GetAssemblyLocation(item);
                    if (!File.Exists(assemblyLocation))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                LogWriter.Instance.Write(exc);
                return false;
            }
        }

        /// <summary>
        /// Picks the framework folder for Regasm. On a 64-bit OS, when the path is the 32-bit
        /// Framework folder and a matching Framework64 folder exists, it is switched: for example,
        /// ...\Framework\v4.0.30319\ becomes ...\Framework64\v4.0.30319\.
        /// </summary>
        private static string GetRuntimeDirectory()
        {
            var is64Bit = SystemCheckHelper.Is64BitOperatingSystem();
            string frameWrorkPath = RuntimeEnvironment.GetRuntimeDirectory();
            if (is64Bit)
            {
                if (!frameWrorkPath.Contains(@"\Framework64\") && Directory.Exists(frameWrorkPath.Replace(@"\Framework\", @"\Framework64\")))
                {
                    frameWrorkPath = frameWrorkPath.Replace(@"\Framework\", @"\Framework64\");
                }
            }
            return frameWrorkPath;
        }

        /// <summary>
        /// Проверка на наличие всех иконок статусов
        /// </summary>
        public static bool CheckOverlayIcons()
        {
            try
            {
                // Any status handler whose icon file is missing makes the check false.
                foreach (var item in IconOverlayHelper.StatusHandlers)
                {
                    if (!File.Exists(item.OverlayIconFilePath))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                LogWriter.Instance.Write(exc);
                return false;
            }
        }

        /// <summary>
        /// Освобождение иконок
        /// </summary>
        public static bool TryToUnInstallOverlayIcons()
        {
            try
            {
                foreach (var item in IconOverlayHelper.StatusHandlers)
                {
                    if (File.Exists(item.OverlayIconFilePath))
                    {
                        File.Delete(item.OverlayIconFilePath);
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                LogWriter.Instance.Write(exc);
                return false;
            }
        }

        /// <summary>
        /// Копирование иконок
        /// </summary>
        public static bool TryToInstallOverlayIcons()
        {
            // fs is declared outside the loop so the finally block can close a stream left open if
            // loading or saving an icon throws.
            FileStream fs = null;
            CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Icons are read from the assembly's embedded resources using the current thread's
            // culture.
            System.Resources.ResourceManager rm = new ResourceManager("NormeVio.Properties.Resources", typeof(Resources).Assembly);

            try
            {
                // DefaultPath is ensured here as well, because the icon files are written into it.
                if (!Directory.Exists(BaseIconOverlayHandler.DefaultPath))
                {
                    Directory.CreateDirectory(FileHelper.GetCanonicalPathFromPathString(BaseIconOverlayHandler.DefaultPath));
                }

                foreach (var item in IconOverlayHelper.StatusHandlers)
                {
                    // Existing icon files are kept, so a rerun writes only the missing ones.
                    if (!File.Exists(item.OverlayIconFilePath))
                    {
                        fs = File.Create(item.OverlayIconFilePath);
                        // The resource name is the icon file name with ".ico" removed; for
                        // example, an IconName of Name.ico looks up the resource Name.
                        Icon icon = (Icon)rm.GetObject(item.IconName.Replace(".ico", ""), ci);
                        icon.Save(fs);
                        fs.Close();
                        fs.Dispose();
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                LogWriter.Instance.Write(exc);
                return false;
            }
            finally
            {
                FileHelper.CloseStream(fs);
            }
        }

        /// <summary>
        /// Установка или освоблождение сборки оверлея
        /// </summary>
        public static bool InstallOrUnInstallAssembly(object classInAssembly, string runTimeDirectory, bool needToInstall)
        {
            try
            {
                // The assembly that defines classInAssembly's runtime type is the one copied and
                // registered.
                Assembly executingAssembly = classInAssembly.GetType().Assembly;
                string assemblyName = executingAssembly.ManifestModule.Name;
                string assemblySystemPath = Path.Combine(BaseIconOverlayHandler.DefaultPath, assemblyName);

                // On install, a missing copy is copied in and an existing one is left as it is; on
                // uninstall, a missing copy returns false without running Regasm.
                if (!File.Exists(assemblySystemPath))
                {
                    if (needToInstall)
                    {
                        File.Copy(executingAssembly.Location, assemblySystemPath);
                    }
                    else
                    {
                        return false;
                    }
                }

                // Builds, for example, <runtime dir>Regasm.exe "<DefaultPath>\X.dll" /codebase, or
                // /unregister when removing.
                ProcessStartInfo pInfo = GetHiddenProcess(string.Format(RegAsmTemplate, runTimeDirectory), string.Format(needToInstall ? RegistrationAssemblyTemplate : UnRegistrationAssemblyTemplate, assemblySystemPath));
                // Off Windows, the overlay entries are written or removed directly and the step
                // counts as a success.
                if (IsSkipped("Regasm " + pInfo.Arguments))
                {
                    // The overlay keys that Regasm's call of the registration function would write.
                    if (needToInstall)
                        BaseIconOverlayHandler.RegisterOverlay(classInAssembly.GetType());
                    else
                        BaseIconOverlayHandler.UnregisterOverlay(classInAssembly.GetType());
                    return true;
                }
                // Waits for Regasm to finish; a nonzero exit code means the step failed.
                using (Process proc = Process.Start(pInfo))
                {
                    proc.WaitForExit();
                    if (proc.ExitCode != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                // Any exception, such as a failed copy or process start, gives false here without
                // being logged, unlike the other steps.
                return false;
            }
        }

        public static bool TryToInstallDynamicContextMenu()
        {
            return InstallOrUnInstallDynamicContextMenu(true);
        }

        /// <summary>
        /// Shared by installing and uninstalling the native context menu DLL, which uses regsvr32
        /// rather than Regasm.
        /// </summary>
        private static bool InstallOrUnInstallDynamicContextMenu(bool needToInstall)
        {
            try
            {
                // destinationFile lives in DefaultPath, so the folder is ensured first.
                if (!Directory.Exists(BaseIconOverlayHandler.DefaultPath))
                {
                    Directory.CreateDirectory(FileHelper.GetCanonicalPathFromPathString(BaseIconOverlayHandler.DefaultPath));
                }

                //Check architecture and provide the correct directories and files to work with
                bool is64bitOS = DormeTro.SystemCheckHelper.Is64BitOperatingSystem();
                // The source is taken from the x64 or x86 subfolder matching the OS, under the
                // canonical current working directory.
                string sourceFile = string.Format(@"{0}ATLShellExtContextMenuHandlerBinary//{1}//{2}",
                    FileHelper.GetCanonicalPathFromPathString(Directory.GetCurrentDirectory()), is64bitOS ? "x64" : "x86", "ATLShellExtContextMenuHandler.dll");
                string destinationFile = System.IO.Path.Combine(BaseIconOverlayHandler.DefaultPath, "ATLShellExtContextMenuHandler.dll");
                // The check comes after the paths are built so the skip notice can name the
                // destination file and the regsvr32 switch.
                if (IsSkipped(string.Format("the context menu handler {0} and regsvr32 /{1}", destinationFile, needToInstall ? "i" : "u")))
                    return true;

                // An existing DLL is not replaced, and on uninstall nothing is copied; regsvr32
                // runs on the path either way.
                if (!File.Exists(destinationFile))
                {
                    if (needToInstall)
                    {
                        File.Copy(sourceFile, destinationFile);
                    }
                }

                string platformSpecificDllsDirName = is64bitOS ? "SysWoW64" : "system32";

                // For example, with the System folder at C:\Windows\System32 on a 64-bit OS,
                // filename becomes C:\Windows\SysWoW64\regsvr32.exe.
                string filename = string.Format(RegDLLTemplate, Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)), platformSpecificDllsDirName);
                // /i registers the DLL and also calls its DllInstall, /u unregisters it, and /s
                // suppresses regsvr32's message boxes, so the hidden process shows no dialog.
                string arguments = string.Format(" /{0} /s \"{1}\"", needToInstall ? "i" : "u", destinationFile);

                ProcessStartInfo pInfo = GetHiddenProcess(filename, arguments);
                using (Process proc = Process.Start(pInfo))
                {
                    proc.WaitForExit();
                    if (proc.ExitCode != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                LogWriter.Instance.Write(exc);
                return false;
            }
        }

        /// <summary>
        /// Установка сборок иконо-оверлеев
        /// </summary>
        public static bool TryToInstallIconOverlayAssemblies()
        {
            try
            {
                // Every handler is attempted even after one fails; result records whether all of
                // them succeeded.
                bool result = true;

                string frameWrorkPath = GetRuntimeDirectory();

                if (!Directory.Exists(BaseIconOverlayHandler.DefaultPath))
                {
                    Directory.CreateDirectory(FileHelper.GetCanonicalPathFromPathString(BaseIconOverlayHandler.DefaultPath));
                }

                var handlers = IconOverlayHelper.GetAllHandlers();
                foreach (var item in handlers)
                {
                    if (!InstallOrUnInstallAssembly(item, frameWrorkPath, true))
                    {
                        result = false;
                    }
                }

                return result;
            }
            catch (Exception exc)
            {
                LogWriter.Instance.Write(exc);
                return false;
            }
        }

        /// <summary>
        /// Освобождении иконо-оверлеев
        /// </summary>
        public static bool TryToUnInstallIconOverlayAssemblies()
        {
            try
            {
                bool result = true;

                string frameWrorkPath = GetRuntimeDirectory();

                var handlers = IconOverlayHelper.GetAllHandlers();
                // Handlers are unregistered in the reverse of the order used for installing.
                for (int i = handlers.Length - 1; i >= 0; i--)
                {
                    var item = handlers[i];
                    if (!InstallOrUnInstallAssembly(item, frameWrorkPath, false))
                    {
                        result = false;
                    }
                }

                return result;
            }
            catch (Exception exc)
            {
                LogWriter.Instance.Write(exc);
                return false;
            }
        }
    }
}
