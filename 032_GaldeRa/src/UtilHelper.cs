using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using Json;
using Lib;
using Microsoft.Win32;
using NamedPipe;
using Plugin;
using GaldeRa.Actions;
using NormeVio.DomainModel.Logic;
using NormeVio.Common;
using QuadeBex;

namespace GaldeRa
{
  public class UtilHelper
  {
    /// <summary>
    /// Получаем список разрешенных действий
    /// </summary>
    /// <returns></returns>
    public static List<GaldeRaAction> GetAllowedActions()
    {
      // Order matters: Main runs the first match, so SendTo is checked before install, uninstall
      // and help.
      List<GaldeRaAction> allowedActions = new List<GaldeRaAction>()
      {
        new SendTo_Action(),
        new TORVOVIADiskDLLInstall_Action(),
        new TORVOVIADiskDLLUninstall_Action(),
        new Help_Action(),
        new Test_Action()
      };

      return allowedActions;
    }

    /// <summary>
    /// Запущен ли лаунчер
    /// </summary>
    /// <returns></returns>
    public static bool IsLauncherActive()
    {
      return GetLaucherProcessInfo() != null;
    }

    /// <summary>
    /// Возвращает информацию о процессе лаунчера
    /// </summary>
    /// <returns></returns>
    public static Process GetLaucherProcessInfo()
    {
      // Matches by process name only; any process named "Launcher" counts.
      Process[] ActiveProcesses = Process.GetProcessesByName("Launcher");
      int activeSessionId = Process.GetCurrentProcess().SessionId;
      Process result = null;
      foreach (Process process in ActiveProcesses)
      {
        // Only a launcher in the caller's session counts, so another user's instance is ignored.
        if (process.SessionId == activeSessionId)
        {
          result = process;
          break;
        }
      }

      return result;
    }

    /// <summary>
    /// Запускает лаунчер
    /// </summary>
    /// <returns></returns>
    public static bool RunLauncher()
    {
      bool result = false;
      string installPath = string.Empty;

      // If the key is missing, baseKey is null and GetValue throws; Main catches it.
      using (RegistryKey baseKey = Registry.CurrentUser.OpenSubKey("Software\\Example Vendor\\Torvovia Launcher"))
      {
        installPath = (string)baseKey.GetValue("Path");
      }

      // Returns true once the process starts; it does not wait for the launcher to be ready. Off
      // Windows it runs on the runtime's copy named Launcher beside it, as the README starts it
      // (Mono would run "installPath\Launcher.exe" with the backslash, from a folder without NormeVio).
      using (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT ? Process.Start(installPath + "\\Launcher.exe")
        : Process.Start(Path.Combine(installPath, "Launcher"), "\"" + Path.Combine(installPath, "Launcher.exe") + "\""))
      {
        result = true;
      }

      return result;
    }
  }
}
