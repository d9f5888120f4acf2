/*
 * Entry point: takes the actions from UtilHelper.GetAllowedActions in list order, runs the first
 * whose flag is present and whose argument check passes, then returns. On failure or a non-empty
 * message, output is shown, but a console is allocated only when /v is given. The exit code is 0
 * on success and -1 on failure or exception. When no action matches, Main returns with the exit
 * code left at its default of 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Json;
using NamedPipe;
using Plugin;
using Lib;

namespace GaldeRa
{
  class Program
  {
    /// <summary>
    /// Признак того что консоль запущена
    /// </summary>
    public static bool ConsoleIsVisible = false;
    /// <summary>
    /// AllocConsole gives the process a new console. ConsoleIsVisible makes sure it is requested at
    /// most once per run.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();
    
    /// <summary>
    /// Without /v, in any case, no console is allocated here.
    /// </summary>
    public static void DisplayConsole(string[] args)
    {
      if (args != null)
      {
        if (Array.Find(args, (c) =>
        { return c.ToLower() == "/v"; }) != null && !ConsoleIsVisible)
        {
          AllocConsole();
          ConsoleIsVisible = true;
        }
      }
    }

    [STAThread]
    static void Main(string[] args)
    {
      try
      {
        List<GaldeRaAction> allowedActions = UtilHelper.GetAllowedActions();
        foreach (var action in allowedActions)
        {
          // IsValid is checked only after ActionExist matches. For example, "/i a b" fails
          // install's two-argument limit, no other action matches, and the program exits with 0.
          if (action.ActionExist(args) && action.IsValid(args))
          {
            string message = string.Empty;
            bool executeResult = action.Execute(args, ref message);
            // A non-empty message triggers output even when execution succeeded.
            if (!executeResult || !string.IsNullOrEmpty(message))
            {
              DisplayConsole(args);

              if (!string.IsNullOrEmpty(action.GetExample()))
              {
                Console.WriteLine("Example: " + action.GetExample());
              }

              if (!string.IsNullOrEmpty(message))
              {
                Console.WriteLine("Error: " + message);
              }  
              
              // Keeps the console open until a key is pressed, which blocks a caller waiting for
              // the exit code; without console input (redirected) there is no key to wait for.
              if (!Console.IsInputRedirected)
                Console.ReadKey();
            }

            // Set before returning, so only the first matching action ever runs.
            Environment.ExitCode = executeResult ? 0 : -1;
            return;
          }
        } 
      }
      catch (Exception e)
      {
        // Every exception is logged. It is shown on screen only when /v allocated a console.
        Log.WriteError(e.ToString());
        DisplayConsole(args);
        if (ConsoleIsVisible)
        {
          Console.WriteLine( "Error: " + e.ToString());
          if (!Console.IsInputRedirected)
            Console.ReadKey();
        }

        Environment.ExitCode = -1;
      }
    }
  }
}
