/*
 * Handles /test. Like /sendto, it ensures a Launcher runs in this session and then writes one call
 * request to a named pipe. Here the request names OpenFileObjectInBrowser, with an argument object
 * holding only a "path" entry. IsValid accepts any arguments, but Test_Action is last in
 * GetAllowedActions, so "/test /h" runs help instead.
 */
using System;
using System.Diagnostics;
using System.Security;
using Json;
using Lib;
using Microsoft.Win32;
using NamedPipe;
using Plugin;
using NormeVio.DomainModel.Logic;
using NormeVio.Common;
using QuadeBex;

namespace GaldeRa.Actions
{
  /// <summary>
  /// Тестовое действие
  /// </summary>
  public class Test_Action : GaldeRaAction
  {
    public override bool ActionExist(string[] args)
    {
      // The flag is matched anywhere in args and in any letter case.
      return Array.Find(args, (c) =>
      { return c.ToLower() == "/test"; }) != null;
    }

    public override bool IsValid(string[] args)
    {
      return true;
    }

    public override bool Execute(string[] args, ref string message)
    {
      if (!UtilHelper.IsLauncherActive() && !UtilHelper.RunLauncher())
      {
        message = "Не удалось запустить Launcher.exe";
        return false;
      }

      SendInNamedPipe();

      // Returns true even when SendInNamedPipe found no launcher and sent nothing, because that
      // method returns no result.
      return true;
    }

    private void SendInNamedPipe()
    {
      // If the launcher is not found at this moment, the using block is skipped and no request is
      // sent.
      Process launcherProcessInfo = UtilHelper.GetLaucherProcessInfo();
      string foldeSyncPath = string.Empty;
      string senToMethodName = "OpenFileObjectInBrowser";
      string functionMethodName = "invokeTORVOVIADiskMethod";
      Process currentProcess = Process.GetCurrentProcess();
      int pipeTimeOut = 2000;

      if (launcherProcessInfo != null && currentProcess != null)
      {
        using (NamedPipesClient namedPipe = new NamedPipesClient())
        {
          string requestString = string.Empty;
          JsonString senToMethod = new JsonString(senToMethodName);
          JsonObject sendToParams = new JsonObject();
          
          RequestSchema request;

          sendToParams.Add("path", foldeSyncPath);

          // Params holds two entries, the method name and the argument object, without the third
          // type array that SendTo adds.
          request = new RequestSchema
          {
            method = functionMethodName,
            Params = new object[]
            {
              senToMethod,
              sendToParams
            },
            ParamsType = new object[] { },
            type = "call",
            queryID = Guid.NewGuid().ToString()
          };

          requestString = JsonConvert.Serialize(request, false);
          namedPipe.Send(requestString, pipeTimeOut);
        }
      }
    }
  }
}
