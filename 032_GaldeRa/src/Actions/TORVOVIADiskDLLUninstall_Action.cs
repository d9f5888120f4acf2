/*
 * Handles /u: unregisters the COM component and the icon handler. With /f it then restarts
 * Explorer and deletes the whole overlay folder; without /f it only tries to delete the DLL. Like
 * install, it accepts at most two arguments.
 */
using System;
using System.IO;
using Microsoft.Win32;
using QuadeBex;
using NormeVio.Common;
using NormeVio.DomainModel.Logic;

namespace GaldeRa.Actions
{
  /// <summary>
  /// Действие удаления DLL из реестра
  /// </summary>
  public class TORVOVIADiskDLLUninstall_Action : GaldeRaAction
  {
    public override bool ActionExist(string[] args)
    {
      return Array.Find(args, (c) =>
      { return c.ToLower() == "/u"; }) != null;
    }

    public override bool IsValid(string[] args)
    {
      return args.Length <= 2;
    }

    public override bool Execute(string[] args, ref string message)
    {
      bool force = false;

      // /f is matched anywhere in args and in any case.
      if (Array.Find(args, (c) =>
      { return c.ToLower() == "/f"; }) != null)
      {
        force = true;
      }

      COMInstaller.UnInstall();
      IconHelper.UnInstall();

      if (force)
      {
        COMInstaller.RestartExplorer();
        // The folder is deleted recursively. If the path does not exist, Directory.Delete throws,
        // and Main logs the exception and sets exit code -1.
        Directory.Delete(FileHelper.GetCanonicalPathFromPathString(BaseIconOverlayHandler.DefaultPath), true);
      }
      else
      {
        // Without /f Explorer is not restarted, so only a DLL deletion attempt is made here.
        COMInstaller.TryToDeleteDll();
      }

      return true;
    }

    public override string GetExample()
    {
      return "Please run with flag '/u' (unstall) or '/u /f' (unstall with restart explorer)";
    }
  }
}
