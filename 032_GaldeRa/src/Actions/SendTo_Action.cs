/*
 * Handles /sendto. It first makes sure a Launcher process runs in the current session, starting
 * one if needed. It then builds a call request for the launcher's invokeTORVOVIADiskMethod, naming
 * OpenSendToForm with the sync folder and the object paths, and writes it as JSON to a named pipe.
 * The argument layout is positional: args[0] is skipped, args[1] is the sync folder and every
 * later argument is an object path.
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
  /// Действие отправки объектов в папку синхронизации
  /// </summary>
  public class SendTo_Action : GaldeRaAction
  {
    public override bool ActionExist(string[] args)
    {
      return Array.Find(args, (c) =>
      { return c.ToLower() == "/sendto"; }) != null;
    }

    public override bool IsValid(string[] args)
    {
      // Flag, folder and at least one object make three arguments. With fewer, Main skips this
      // action and tries the later ones in the list.
      return args.Length > 2;
    }

    public override bool Execute(string[] args, ref string message)
    {
      // RunLauncher is tried only when no Launcher is found in this session.
      if (!UtilHelper.IsLauncherActive() && !UtilHelper.RunLauncher())
      {
        message = "Не удалось запустить Launcher.exe";
        return false;
      }

      message = string.Empty;
      string syncFolderPath = args[1];
      // For args { "/sendto", "D:\\Sync", "a.txt", "b.txt" }, length 4 gives a two-slot array that
      // receives a.txt and b.txt from index 2 on.
      string[] objectPaths = new string[args.Length - 2];

      Array.Copy(args, 2, objectPaths, 0, args.Length - 2);

      // Execute returns true whatever happens here, since this method reports nothing back.
      CopyObjectsInSyncFolder(objectPaths, syncFolderPath);

      return true;
    }
    
    /// <summary>
    /// Копируем объекты в папку синхронизации
    /// </summary>
    /// <param name="objectPaths">Пути к объектам</param>
    /// <param name="foldeSyncPath">Путь в папке синхронизации</param>
    static private void CopyObjectsInSyncFolder(string[] objectPaths, string foldeSyncPath)
    {
      // The launcher is looked up again at this moment. If none is found in this session, no
      // request is built or sent.
      Process launcherProcessInfo = UtilHelper.GetLaucherProcessInfo();
      Process currentProcess = Process.GetCurrentProcess();
      string senToMethodName = "OpenSendToForm";
      string functionMethodName = "invokeTORVOVIADiskMethod";
      int pipeTimeOut = 2000;

      if (launcherProcessInfo != null && currentProcess != null)
      {
        // The pipe client is disposed when the block ends, right after the single Send.
        using (NamedPipesClient namedPipe = new NamedPipesClient())
        {
          string requestString = string.Empty;
          JsonString senToMethod = new JsonString(senToMethodName);
          JsonObject sendToParams = new JsonObject();
          JsonArray objectsArray = new JsonArray();         
          JsonArray functionParamTypes = new JsonArray();
          RequestSchema request;

          // The argument object takes the form {"path": folder, "objects": [each object path in
          // argument order]}.
          sendToParams.Add("path", foldeSyncPath);
          foreach (var objectPath in objectPaths)
          {
            objectsArray.Add(objectPath);
          }

          sendToParams.Add("objects", objectsArray);

          // Params carries the target method name, its argument object and an empty type list; the
          // launcher's invokeTORVOVIADiskMethod receives them in this order.
          request = new RequestSchema
          {
            method = functionMethodName,
            Params = new object[]
            {
              senToMethod,
              sendToParams,
              functionParamTypes
            },
            ParamsType = new object[] { },
            type = "call",
            queryID = Guid.NewGuid().ToString()
          };

          requestString = JsonConvert.Serialize(request, false);
          // Each request carries a fresh GUID as queryID, so two sends never share an ID.
          namedPipe.Send(requestString, pipeTimeOut);
        }
      }
    }
  }
}
