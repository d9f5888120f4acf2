/*
 * Handles /i: registers the COM component through COMInstaller.Install and, when /f is also
 * present, restarts Explorer afterwards. At most two arguments pass IsValid, so "/i" and "/i /f"
 * run, while "/i /f x" fails the check and Main tries the later actions.
 */
using System;
using NormeVio.Common;
using NormeVio.DomainModel.Logic;
using Microsoft.Win32;
using QuadeBex;

namespace GaldeRa.Actions
{
  /// <summary>
  /// Действие добавления DLL в реестр
  /// </summary>
  public class TORVOVIADiskDLLInstall_Action : GaldeRaAction
  {
    public override bool ActionExist(string[] args)
    {
      return Array.Find(args, (c) =>
      { return c.ToLower() == "/i"; }) != null;
    }

    public override bool IsValid(string[] args)
    {
      return args.Length <= 2;
    }

    public override bool Execute(string[] args, ref string message)
    {
      bool force = false;

      // /f may appear in any position and in any letter case.
      if (Array.Find(args, (c) =>
      { return c.ToLower() == "/f"; }) != null)
      {
        force = true;
      }

      COMInstaller.Install();

      if (force)
      {
        COMInstaller.RestartExplorer();
      }

      return true;
    }

    public override string GetExample()
    {
      return "Please run with flag '/i' (install) or '/i /f' (install with restart explorer)";
    }
  }
}
