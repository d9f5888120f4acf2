/*
 * Keeps a Stomp client for each account and routes incoming Stomp messages to the extensions
 * subscribed to that account and channel. Init hooks the account events, reads the account list
 * from AccountService and creates a client for each account through the same path as an account
 * update. Subscriptions live in a nested map of account, event type and extension ids. That map is
 * guarded by one lock shared by subscribe, unsubscribe and message dispatch. When a client closes
 * with a 401, it is aborted and AccountService is asked to reauthorize the account.
 */
using Json;
using Lib;
using Stomp;
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Постоянное Stomp соединение с задачником задач для каждого из аккаунтов.
/// </summary>
namespace Plugin
{
  public class StompService : ISBISService
  {
    /// <summary>
    /// Params is ignored; all setup happens in Init.
    /// </summary>
    public StompService(JsonObject Params)
    {
    }

    public override void Init()
    {
      // Account events are subscribed before the account list is read, so added and removed
      // accounts go through the same handlers as the initial ones.
      Subscribe("account_updated", _AccountUpdated);
      Subscribe("account_removed", _AccountRemoved);
      _InstallId = CallCoreMethod<string>("getInstallId");

      TORVOVIAObject accountService = null;
      JsonObject[] accounts = null;
      // If the extension or GetAccounts fails, the error is only logged, accounts stays null and
      // no clients are created here.
      try
      {
        accountService = GetExtension("AccountService", "1.0.0.0", new JsonObject());
        accounts = CallExtensionMethod<JsonObject[]>(accountService, "GetAccounts");
      }
      catch(Exception e)
      {
        Log.WriteDebug("GetAccounts exception " + e);
      }
      finally
      {
        // Releasing in finally frees the extension even when GetAccounts throws.
        if (accountService != null)
          ReleaseExtension(accountService);
      }
      if (accounts != null)
      {
        foreach (JsonObject account in accounts)
          _AccountUpdated(account);
      }
    }

    public override void Shutdown()
    {
      Console.WriteLine("StompService Shutdown");
    }

    public void Subscribe(AccountID accountId, string sid, string eventType, string extensionId)
    {
      MultipleSubscribe(accountId, sid, new[] { eventType }, extensionId);
    }

    /// <summary>
    /// Makes sure a client exists for the account, then adds extensionId to each event type without
    /// duplicates; passing ["a", "a"] for "ext1" leaves a single "ext1" under "a". Exceptions are
    /// logged, not rethrown.
    /// </summary>
    public void MultipleSubscribe(AccountID accountId, string sid, string[] eventTypes, string extensionId)
    {
      try
      {
        _TryAddClient(accountId, sid);
        // The same SyncRoot lock guards unsubscribe and _ProcessStompMessage, so dispatch never
        // sees a half-updated map.
        lock (((ICollection)_StompSubscribes).SyncRoot)
        {
          if (!_StompSubscribes.ContainsKey(accountId))
          {
            _StompSubscribes.Add(accountId, new Dictionary<string, List<string>>());
          }
          foreach (string eventType in eventTypes)
          {
            if (_StompSubscribes[accountId].ContainsKey(eventType))
            {
              if (!_StompSubscribes[accountId][eventType].Contains(extensionId))
              {
                _StompSubscribes[accountId][eventType].Add(extensionId);
              }
            }
            else
            {
              _StompSubscribes[accountId].Add(eventType, new List<string> { extensionId });
            }
          }
        }
      }
      catch (Exception e)
      {
        Log.WriteError("Exception: " + e);
      }
    }

    public void Unsubscribe(AccountID accountId, string eventType, string extensionId)
    {
      MultipleUnsubscribe(accountId, new[] { eventType }, extensionId);
    }

    /// <summary>
    /// Removes extensionId from each event type and prunes empty lists and empty account entries,
    /// so every stored list keeps at least one subscriber. The client itself is left open.
    /// </summary>
    public void MultipleUnsubscribe(AccountID accountId, string[] eventTypes, string extensionId)
    {
      try
      {
        lock (((ICollection)_StompSubscribes).SyncRoot)
        {
          if (_StompSubscribes.ContainsKey(accountId))
          {
            foreach (string eventType in eventTypes)
            {
              if (_StompSubscribes[accountId].ContainsKey(eventType))
              {
                _StompSubscribes[accountId][eventType].Remove(extensionId);
                if (_StompSubscribes[accountId][eventType].Count == 0)
                {
                  _StompSubscribes[accountId].Remove(eventType);
                }
              }
            }
            // Reached only when the account key exists, so the indexer cannot throw here.
            if (_StompSubscribes[accountId].Count == 0)
            {
              _StompSubscribes.Remove(accountId);
            }
          }
        }
      }
      catch (Exception e)
      {
        Log.WriteError("Exception: " + e);
      }
    }

    /// <summary>
    /// An existing client reports its own state. Otherwise a temporary client is created for the
    /// check and closed again, so the call leaves no client behind.
    /// </summary>
    public bool CheckConnection(AccountID accountId, string sid)
    {
      StompClient stompClient = StompClient.FindStompClient(accountId);
      if (stompClient != null)
      {
        return stompClient.CheckConnection();
      }
      stompClient = StompClient.GetStompClient(accountId, sid, _InstallId);
      bool isConnected = stompClient.CheckConnection();
      StompClient.CloseStompClient(accountId);
      return isConnected;
    }

    /// <summary>
    /// Reads the AccountID and Sid fields as JsonString; a field of another type makes the cast
    /// throw, and any exception is only logged.
    /// </summary>
    private void _AccountUpdated(JsonObject eventInfo)
    {
      try
      {
        AccountID accountID = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);
        string sid = ((JsonString)eventInfo["Sid"]).Value;

        _TryAddClient(accountID, sid);
      }
      catch (Exception e)
      {
        Log.WriteError("Exception " + e);
      }
    }

    /// <summary>
    /// Handlers are attached only when no client was found. For a known account, GetStompClient is
    /// called again with the given sid and nothing is re-attached, so this method never adds the
    /// handlers twice.
    /// </summary>
    private void _TryAddClient(AccountID accountId, string sid)
    {
      try
      {
        StompClient stompClient = StompClient.FindStompClient(accountId);
        if (stompClient == null)
        {
          stompClient = StompClient.GetStompClient(accountId, sid, _InstallId);
          stompClient.SetAnyMessageHandler(_ProcessStompMessage);
          stompClient.Opened += StompClient_OnOpen;
          stompClient.Closed += StompClient_OnClose;
        }
        else
        {
          StompClient.GetStompClient(accountId, sid, _InstallId);
        }
      }
      catch (Exception e)
      {
        Log.WriteError("Exception " + e);
      }
    }

    private void _AccountRemoved(JsonObject eventInfo)
    {
      try
      {
        AccountID accountID = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);
        // Only the client is closed; subscriptions for the account stay in _StompSubscribes.
        StompClient.CloseStompClient(accountID);
      }
      catch (Exception e)
      {
        Log.WriteError("(JsonObject) exception " + e);
      }
    }

    public void StompClient_OnOpen(object sender, StompOpenEventArgs args)
    {
      Log.WriteDebug("StompClient opened");
    }
    public void StompClient_OnClose(object sender, StompCloseEventArgs args)
    {
      try
      {
        string message = String.Format("StompService.StompClient_OnClose: StompClient closed");

        // On a 401, the client is aborted before reauthorization is requested through
        // AccountService. Failures there are logged as debug, and the extension is released in
        // finally.
        if (args.IsUnauthorized401)
        {
          StompClient.AbortStompClient(args.Client.AccountID);
          Log.WriteDebug("IsUnauthorized401. Будет произведена переавторизация аккунта");
          TORVOVIAObject AccountService = null;
          try
          {
            AccountService = GetExtension("AccountService", "1.0.0.0", new JsonObject());
            CallExtensionMethod(AccountService, "ReauthorizeAccountAsync", args.Client.AccountID);
          }
          catch(Exception e)
          {
            Log.WriteDebug("Exception " + e);
          }
          finally
          {
            if (AccountService != null)
            {
              ReleaseExtension(AccountService);
            }
          }
        }
        Log.WriteDebug(message);
      }
      catch (Exception exception)
      {
        Log.WriteError(String.Format("Ошибка обработки события OnClose: {0}", exception));      
      }
    }

    /// <summary>
    /// Dispatches only when the account has subscribers for args.Channel. It raises an event named
    /// after the channel, carrying AccountID, Channel and Message, to exactly the subscribed
    /// extension ids. The id list is copied with ToArray while the lock is held.
    /// </summary>
    private void _ProcessStompMessage(object sender, StompMessageEventArgs args)
    {
      try
      {
        lock (((ICollection)_StompSubscribes).SyncRoot)
        {
          if (_StompSubscribes.ContainsKey(args.AccountID) && _StompSubscribes[args.AccountID].ContainsKey(args.Channel))
          {
            JsonObject eventInfo = new JsonObject();
            eventInfo.Add("AccountID", args.AccountID.ToString());
            eventInfo.Add("Channel", args.Channel);
            eventInfo.Add("Message", args.Message);

            RaiseEvent(args.Channel, eventInfo, _StompSubscribes[args.AccountID][args.Channel].ToArray());
          }
        }
      }
      catch (Exception e)
      {
        Log.WriteError("Exception: " + e);
      }
    }

    private string _InstallId = "";
    /// <summary>
    /// Map of account to event type (Stomp channel) to the ids of subscribed extensions; it is
    /// accessed only under its SyncRoot lock.
    /// </summary>
    private Dictionary<AccountID, Dictionary<string, List<string>>> _StompSubscribes = new Dictionary<AccountID, Dictionary<string, List<string>>>();
  }
}
