/*
 * Console entry point that, based on command-line flags matched case-insensitively, either runs
 * the install routine or runs the uninstall routines for the COM component and icons. The /f flag
 * adds an Explorer restart in both cases. On uninstall, /f also switches cleanup from
 * TryToDeleteDll to deleting the default folder directly. Any exception is written to the log
 * rather than escaping Main.
 */
using System;
using QuadeBex;
using NormeVio.Common;
using NormeVio.DomainModel.Logic;

namespace NormeMex
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Null means neither /i nor /u was found; because /i is checked after /u, passing
                // both results in an install.
                bool? install = null;
                bool restart = false;
                if (args != null && args.Length > 0)
                {
                    if (Array.Find(args, x => x.ToLower() == "/u") != null)
                    {
                        install = false;
                    }
                    
                    if (Array.Find(args, x => x.ToLower() == "/i") != null)
                    {
                        install = true;
                    }
                    
                    if (Array.Find(args, x => x.ToLower() == "/f") != null)
                    {
                        restart = true;
                    }
                }  
                // With no arguments, or only /f, the usage hint is printed and nothing is changed.
                if ((args == null || args.Length == 0) || install == null)
                {
                    Console.WriteLine("Please run with flag '/i' (install) or '/u' (uninstall)");
                    return;
                }

                if (install.Value)
                {
                    COMInstaller.Install();

                    if (restart)
                        COMInstaller.RestartExplorer();
                }
                else
                {
                    COMInstaller.UnInstall();
                    IconHelper.UnInstall();
                   
                    if (restart)
                    {
                        COMInstaller.RestartExplorer();
                        // удаляем папку только в этом случае, т.к. при вызове TryToDeleteDll она удаляется
                        System.IO.Directory.Delete(FileHelper.GetCanonicalPathFromPathString(BaseIconOverlayHandler.DefaultPath), true);
                    }
                    else
                    {
                        COMInstaller.TryToDeleteDll();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a failed recursive folder deletion, is only logged, so
                // Main still returns normally.
                LogWriter.Instance.Write(e);
            }
        }
    }
}
