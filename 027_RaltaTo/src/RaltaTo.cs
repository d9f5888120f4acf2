using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using Plugin;
using Lib;
using Json;

namespace RaltaTo
{
    /// <summary>
    /// Mirrors a shared account collection that another process writes into Items. It keeps event
    /// subscriptions in step with each account's wanted events and appends every received event to
    /// that account's shared block. Locks are taken in the order SidsDataMutex, IitemsMut,
    /// SubscibersMut.
    /// </summary>
    public class RaltaTo : ISBISService
    {
        /// <summary>
        /// Element of the subscriber lists. List.Contains uses default struct equality, so an entry
        /// matches only when both AccId and Sid_ match.
        /// </summary>
        private struct AccIdSid
        {
            public AccountID AccId;
            public string Sid_;
        }

        public static uint PageSize = 0x1000;

        /// <summary>
        /// 100 pages of 0x1000 bytes gives 409600 bytes. Every mapping and view here uses this
        /// size, so all data in a block must fit within it.
        /// </summary>
        public static uint DefaultFileSize = 100 * PageSize;

        /// <summary>
        /// These prefixes form names shared with other processes. Both sides must build identical
        /// names.
        /// </summary>
        public static string EventPrefix = "Global_TORVOVIAPluginSupport_Event_";

        public static string MutexPrefix = "Global_TORVOVIAPluginSupport_Mutex_";

        public static string MapedPrefix = "Global_TORVOVIAPluginSupport_Maped_";

        private EventWaitHandle RecoveryEvent;

        private Mutex RecoveryMutex;

        private IntPtr SidsData;

        private Mutex SidsDataMutex;

        private List<SIDData> Items;

        private static Object IitemsMut;

        /// <summary>
        /// Maps an event name to the pairs subscribed to it. A key is added before its first pair
        /// and removed when its last pair is unsubscribed.
        /// </summary>
        private static SortedList<string, List<AccIdSid>> Subscibers;

        private static object SubscibersMut;

        private Thread UpdateThrd;

        private Thread NotificationEmulatorThrd;

        private bool Exit;

        private string DebugData;

        /// <summary>
        /// Caller must hold SubscibersMut. The first subscription to an event also registers
        /// _EventHandler with the host. A pair already listed returns without a remote call. A pair
        /// is recorded only after the remote Subscribe succeeds; on failure the exception
        /// propagates.
        /// </summary>
        private void SubscibeNoBlock(SIDData sd, string ev)
        {
            if (!Subscibers.ContainsKey(ev))
            {
                Subscribe(ev, new AcceptEventHandler(_EventHandler));
                Subscibers.Add(ev, new List<AccIdSid>());
                string msg = "First subscription are produced. Event name \"" + ev + "\".";
                Log.WriteError(msg);
            }
            List<AccIdSid> Lst;
            Lst = Subscibers[ev];
            AccIdSid aiSid;
            aiSid = new AccIdSid();
            aiSid.AccId = sd.AccId;
            aiSid.Sid_ = sd.Sid_;
            if (Lst.Contains(aiSid))
            {
                return;
            }
            TORVOVIAObject StompService = null;
            try
            {
                StompService = GetExtension("StompService", "1.0.0.0", new JsonObject());
                CallExtensionMethod(StompService, "Subscribe", sd.AccId, sd.Sid_, ev, ((ISBISObject)this).objectID);
                Lst.Add(aiSid);
                string msg_2 = "Account \"" + sd.AccId + "\" are subscribed to event. Event name \"" + ev + "\"";
                Log.WriteDebug(msg_2);
            }
            catch (Exception ex)
            {
                Log.WriteDebug("RaltaTo. StompService Subscribe exception " + ex.ToString());
                throw;
            }
            finally
            {
                if (StompService != null)
                {
                    ReleaseExtension(StompService);
                }
            }
        }

        /// <summary>
        /// Caller must hold SubscibersMut. Removes at most one pair. When the list becomes empty,
        /// the host subscription and the key are dropped too.
        /// </summary>
        private void UnSubscibeNoBlock(SIDData sd, string ev)
        {
            if (!Subscibers.ContainsKey(ev))
            {
                return;
            }
            List<AccIdSid> Lst;
            Lst = Subscibers[ev];
            foreach (AccIdSid aiSid in Lst)
            {
                if (aiSid.AccId == sd.AccId && aiSid.Sid_ == sd.Sid_)
                {
                    TORVOVIAObject StompService = null;
                    try
                    {
                        StompService = GetExtension("StompService", "1.0.0.0", new JsonObject());
                        CallExtensionMethod(StompService, "Unsubscribe", sd.AccId, ev, ((ISBISObject)this).objectID);
                        Lst.Remove(aiSid);
                        string msg = "Account \"" + sd.AccId + "\" are unsubscribed. Event name \"" + ev + "\"";
                        Log.WriteDebug(msg);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteDebug("RaltaTo.StompService Unsubscribe exception " + ex.ToString());
                        throw;
                    }
                    finally
                    {
                        if (StompService != null)
                        {
                            ReleaseExtension(StompService);
                        }
                    }
                    // Leaving the loop right after Remove is required, because continuing a
                    // foreach over a modified List throws.
                    break;
                }
            }
            if (Lst.Count == 0)
            {
                Unsubscribe(ev);
                Subscibers.Remove(ev);
                string msg_2 = "Unsubscribe last account. Event name \"" + ev + "\".";
                Log.WriteDebug(msg_2);
            }
        }

        /// <summary>
        /// Reconciles one account's subscriptions with sd.Events. Events still wanted are kept, new
        /// ones are subscribed, and the rest are unsubscribed. An empty Events list therefore
        /// removes every subscription of the account.
        /// </summary>
        private void SubscribeSIDData(SIDData sd)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(SubscibersMut, ref lockTaken);
                AccIdSid aiSid;
                aiSid = new AccIdSid();
                aiSid.AccId = sd.AccId;
                aiSid.Sid_ = sd.Sid_;
                List<string> noLongerWanted;
                noLongerWanted = new List<string>();
                // Events to drop are collected first, because unsubscribing changes Subscibers,
                // which must not happen while its Values are enumerated.
                foreach (List<AccIdSid> Lst in Subscibers.Values)
                {
                    if (Lst.Contains(aiSid))
                    {
                        // IndexOfValue compares lists by reference, so this finds the key of
                        // exactly this list.
                        noLongerWanted.Add(Subscibers.Keys[Subscibers.IndexOfValue(Lst)]);
                    }
                }
                foreach (string ev in sd.Events)
                {
                    if (noLongerWanted.IndexOf(ev) == -1)
                    {
                        SubscibeNoBlock(sd, ev);
                    }
                    else
                    {
                        noLongerWanted.Remove(ev);
                    }
                }
                foreach (string rev in noLongerWanted)
                {
                    UnSubscibeNoBlock(sd, rev);
                }
                string msg = "Account subscibing success. Account ";
                Log.WriteDebug(msg + "\"" + sd.AccId.ToString() + "\"");
            }
            catch (Exception ex)
            {
                string msg_2 = "Error of subscribing account ";
                Log.WriteError(msg_2 + "\"" + sd.AccId.ToString() + "\". Error msg: " + ex.Message);
                throw;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(SubscibersMut);
                }
            }
        }

        /// <summary>
        /// Reads the shared collection under SidsDataMutex. From offset 0 it holds an Int32 entry
        /// count; each entry is a NUL-terminated alias, a NUL-terminated sid, an Int32 event count,
        /// and that many NUL-terminated names. Example: 1, "a\0", "s\0", 1, "e\0" yields one
        /// account wanting "e".
        /// </summary>
        private unsafe void UpdateSIDs()
        {
            IntPtr map = IntPtr.Zero;
            try
            {
                List<SIDData> NewItems;
                SidsDataMutex.WaitOne();
                NewItems = new List<SIDData>();
                map = InterProcess.MapViewOfFile(SidsData, InterProcess.FILE_MAP_ALL_ACCESS, 0u, 0u, DefaultFileSize);
                byte* ptr = (byte*)(void*)map;
                using (UnmanagedMemoryStream stream = new UnmanagedMemoryStream((byte*)ptr, DefaultFileSize, DefaultFileSize, FileAccess.ReadWrite))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        for (int i = reader.ReadInt32(); i != 0; i--)
                        {
                            string al = ReadString(reader);
                            string sid = ReadString(reader);
                            // Skipped entries still have their event names read, so the reader
                            // stays aligned on the next entry.
                            if (al.Length == 0 || sid.Length == 0)
                            {
                                for (int j = reader.ReadInt32(); j != 0; j--)
                                {
                                    ReadString(reader);
                                }
                                continue;
                            }
                            else
                            {
                                SIDData sd = new SIDData(new AccountID(new Sid(al), sid), al, new List<string>());
                                for (int j = reader.ReadInt32(); j != 0; j--)
                                {
                                    string ev = ReadString(reader);
                                    sd.Events.Add(ev);
                                }
                                NewItems.Add(sd);
                            }
                        }
                    }
                }
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(IitemsMut, ref lockTaken);
                    List<SIDData> old_terminate;
                    old_terminate = new List<SIDData>();
                    // An account whose sid is unchanged keeps its shared block and only gets new
                    // events. A changed sid or a missing account is terminated; with a changed
                    // sid, the new entry stays in NewItems and is added below with a fresh block.
                    foreach (SIDData old_item in Items)
                    {
                        SIDData ni = NewItems.Find((x) => { return x.AccId == old_item.AccId; });
                        if (ni != null)
                        {
                            if (ni.Sid_ == old_item.Sid_)
                            {
                                old_item.Events = ni.Events;
                                SubscribeSIDData(old_item);
                                NewItems.Remove(ni);
                            }
                            else
                            {
                                old_terminate.Add(old_item);
                            }
                        }
                        else
                        {
                            old_terminate.Add(old_item);
                        }
                    }
                    foreach (SIDData to_rem in old_terminate)
                    {
                        // Clearing Events makes SubscribeSIDData unsubscribe everything before the
                        // block is disposed.
                        to_rem.Events.Clear();
                        SubscribeSIDData(to_rem);
                        Items.RemoveAll((x) => { return x.AccId == to_rem.AccId; });
                        to_rem.Dispose();
                    }
                    foreach (SIDData i2 in Items)
                    {
                        if (i2.SD.HaveData())
                        {
                            i2.SD.NotifyEv();
                        }
                    }
                    foreach (SIDData i3 in NewItems)
                    {
                        // Init creates the shared block. The item joins Items only after its
                        // subscriptions succeed.
                        i3.Init();
                        SubscribeSIDData(i3);
                        Items.Add(i3);
                    }
                    Log.WriteInfo("RaltaTo update success");
                    return;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(IitemsMut);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg_2 = "Error of update: ";
                Log.WriteError(msg_2 + ex.Message);
                throw ex;
            }
            finally
            {
                if (map != IntPtr.Zero)
                {
                    InterProcess.UnmapViewOfFile(map);
                }
                SidsDataMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Body of UpdateThrd. It polls the named RecoveryMutex every 500 ms. While holding the
        /// mutex, it checks the manual-reset RecoveryEvent for 1 ms and reloads the collection when
        /// the event is set. Only ThreadInterruptedException ends the loop; other errors are
        /// logged.
        /// </summary>
        private void Update()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        while (!RecoveryMutex.WaitOne(500))
                        {
                        }
                        if (RecoveryEvent.WaitOne(1))
                        {
                            Log.WriteDebug("Event receive. Event name \"RecoveryPairs\"");
                            UpdateSIDs();
                        }
                    }
                    catch (ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        string msg2 = "Error of lock named mutex. Error msg: ";
                        Log.WriteError(msg2 + ex.Message);
                    }
                    finally
                    {
                        // The event is reset after every pass, so a failed update waits until
                        // another process sets it again. ReleaseMutex throws when the mutex is not
                        // held, such as after an interrupt inside WaitOne.
                        try
                        {
                            RecoveryEvent.Reset();
                            RecoveryMutex.ReleaseMutex();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
                Log.WriteInfo("RaltaTo update thread interrupted.");
            }
        }

        /// <summary>
        /// Every 15 s, feeds a synthetic event carrying DebugData for a random account through
        /// _EventHandler, the same path real events take.
        /// </summary>
        private void NotificationEmulator()
        {
            Random rnd = new Random();
            try
            {
                while (true)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(IitemsMut, ref lockTaken);
                        if (Items.Count != 0)
                        {
                            int n = rnd.Next(Items.Count);
                            SIDData sd = Items[n];
                            JsonObject j = new JsonObject();
                            j.Add("AccountID", sd.AccId.ToString());
                            j.Add("Sid", sd.Sid_);
                            j.Add("data", DebugData);
                            // _EventHandler enters IitemsMut again; Monitor is reentrant, so this
                            // does not block.
                            _EventHandler(j);
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(IitemsMut);
                        }
                    }
                    Thread.Sleep(15000);
                }
            }
            catch (ThreadInterruptedException)
            {
                Log.WriteInfo("RaltaTo emulation thread interrupted.");
            }
        }

        /// <summary>
        /// Reads chars with the reader's encoding up to a NUL, which is consumed but not returned.
        /// A string therefore cannot contain NUL. A missing terminator ends in EndOfStreamException
        /// at the end of the view.
        /// </summary>
        public static string ReadString(BinaryReader reader)
        {
            string res;
            res = "";
            for (char c = reader.ReadChar(); c != 0; c = reader.ReadChar())
            {
                res += c;
            }
            return res;
        }

        /// <summary>
        /// Counterpart of ReadString. Both sides must use the same encoding.
        /// </summary>
        public static void WriteString(BinaryWriter writer, string str)
        {
            int i = 0;
            int len = str.Length;
            while (i < len)
            {
                char c = str[i];
                writer.Write(c);
                i++;
            }
            writer.Write('\0');
        }

        /// <summary>
        /// CreateFileMapping returns the existing mapping when the name is already in use.
        /// Exceptions are only logged, so fields after the failing step stay null; Dispose checks
        /// for that. The static members are replaced by every new instance.
        /// </summary>
        public RaltaTo(JsonObject Params)
        {
            try
            {
                SidsData = InterProcess.CreateFileMapping(InterProcess.INVALID_HANDLE_VALUE, IntPtr.Zero, InterProcess.FileMapProtection.PageReadWrite, 0u, DefaultFileSize, MapedPrefix + "SIDCollection");
                RecoveryEvent = new EventWaitHandle(false, EventResetMode.ManualReset, EventPrefix + "RecoveryPairs");
                SidsDataMutex = new Mutex(false, MutexPrefix + "SIDCollection");
                RecoveryMutex = new Mutex(false, MutexPrefix + "RecoveryPairs");
                SubscibersMut = new Object();
                IitemsMut = new Object();
                Subscibers = new SortedList<string, List<AccIdSid>>();
                Items = new List<SIDData>();
                Exit = false;
                if (Params.ContainsKey("data"))
                {
                    DebugData = ((JsonString)(Params)["data"]).Value;
                }
            }
            catch
            {
                Log.WriteError("Error of creation module \"RaltaTo\"");
            }
        }

        /// <summary>
        /// Appends the event as a JSON string to the account's shared block and signals the
        /// consumer. The block holds NUL-terminated strings closed by an empty one.
        /// </summary>
        private unsafe void _EventHandler(JsonObject eventInfo)
        {
            try
            {
                AccountID account_id = AccountID.Parse(((JsonString)(eventInfo)["AccountID"]).Value);
                Log.WriteDebug("_EventHandler is called");
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(IitemsMut, ref lockTaken);
                    SIDData api = Items.Find((x) => { return x.AccId == account_id; });
                    if (api != null)
                    {
                        IntPtr map = IntPtr.Zero;
                        try
                        {
                            api.SD.NamedMutex.WaitOne();
                            map = InterProcess.MapViewOfFile(api.SD.NamedFile, InterProcess.FILE_MAP_ALL_ACCESS, 0u, 0u, DefaultFileSize);
                            byte* ptr = (byte*)(void*)map;
                            long size_position;
                            size_position = 0;
                            using (UnmanagedMemoryStream stream = new UnmanagedMemoryStream((byte*)ptr, DefaultFileSize, DefaultFileSize, FileAccess.ReadWrite))
                            {
                                using (BinaryReader reader = new BinaryReader(stream))
                                {
                                    string events;
                                    // The scan stops at the empty string, and size_position is the
                                    // NUL that formed it, so the new string overwrites that NUL.
                                    // Example: with "ab\0" at offsets 0–2, the empty string ends
                                    // at 4 and writing starts at 3. This relies on the bytes after
                                    // the last string being zero, as in a fresh paging-file
                                    // mapping.
                                    do
                                    {
                                        events = ReadString(reader);
                                    }
                                    while (events.Length != 0);
                                    size_position = (stream.Position - 1);
                                }
                            }
                            // A second stream is needed because disposing the reader closed the
                            // first. A string running past the end of the view makes the write
                            // throw, and the catch below logs it.
                            using (UnmanagedMemoryStream stream2 = new UnmanagedMemoryStream((byte*)ptr, DefaultFileSize, DefaultFileSize, FileAccess.ReadWrite))
                            {
                                string to_send;
                                using (JsonWriter writer = new JsonWriter())
                                {
                                    eventInfo.Write(writer);
                                    to_send = writer.ToString();
                                }
                                stream2.Seek(size_position, SeekOrigin.Begin);
                                using (BinaryWriter writer2 = new BinaryWriter(stream2))
                                {
                                    WriteString(writer2, to_send);
                                }
                            }
                            // When the consumer has been unreachable for over a day, the account
                            // is dropped and unsubscribed. SubscibersMut is taken inside
                            // IitemsMut, as elsewhere.
                            if (!api.SD.NotifyEv())
                            {
                                Items.Remove(api);
                                foreach (string ev in api.Events)
                                {
                                    bool lockTaken2 = false;
                                    try
                                    {
                                        Monitor.Enter(SubscibersMut, ref lockTaken2);
                                        UnSubscibeNoBlock(api, ev);
                                    }
                                    finally
                                    {
                                        if (lockTaken2)
                                        {
                                            Monitor.Exit(SubscibersMut);
                                        }
                                    }
                                }
                                api.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            string msg2 = "RaltaTo handler error. Error msg: ";
                            Log.WriteError(msg2 + ex.Message);
                        }
                        finally
                        {
                            InterProcess.UnmapViewOfFile(map);
                            api.SD.NamedMutex.ReleaseMutex();
                        }
                        return;
                    }
                    Log.WriteWarning("Unable to identify the subscriber");
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(IitemsMut);
                    }
                }
            }
            catch (Exception ex2)
            {
                string msg = "Processing event error. Error msg: ";
                Log.WriteError(msg + ex2.Message);
            }
        }

        /// <summary>
        /// Background threads do not keep the process alive. The emulator starts only when a "data"
        /// value was given.
        /// </summary>
        public override void Init()
        {
            UpdateThrd = new Thread(Update);
            UpdateThrd.IsBackground = true;
            UpdateThrd.Start();
            if (DebugData != null && DebugData != "")
            {
                NotificationEmulatorThrd = new Thread(NotificationEmulator);
                NotificationEmulatorThrd.IsBackground = true;
                NotificationEmulatorThrd.Start();
            }
        }

        private bool disposed;

        /// <summary>
        /// Runs once; disposed is set even when a step fails. The loops iterate over copies because
        /// UnSubscibeNoBlock removes entries from both the list and Subscibers.
        /// </summary>
        private void Dispose()
        {
            if (!disposed)
            {
                if (SidsData != IntPtr.Zero)
                {
                    InterProcess.CloseHandle(SidsData);
                }
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(IitemsMut, ref lockTaken);
                    try
                    {
                        if (RecoveryEvent != null)
                        {
                            RecoveryEvent.Close();
                        }
                        if (RecoveryMutex != null)
                        {
                            RecoveryMutex.Close();
                        }
                        if (SidsDataMutex != null)
                        {
                            SidsDataMutex.Close();
                        }
                        foreach (SIDData item in Items)
                        {
                            item.Dispose(true);
                        }
                        Items.Clear();
                        bool lockTaken2 = false;
                        try
                        {
                            Monitor.Enter(SubscibersMut, ref lockTaken2);
                            foreach (KeyValuePair<string, List<AccIdSid>> kv in new List<KeyValuePair<string, List<AccIdSid>>>(Subscibers))
                            {
                                foreach (AccIdSid Value in kv.Value.ToArray())
                                {
                                    SIDData sd;
                                    // A temporary SIDData carries only the pair that
                                    // UnSubscibeNoBlock matches on; its SD stays null.
                                    sd = new SIDData(Value.AccId, Value.Sid_, new List<string>());
                                    UnSubscibeNoBlock(sd, kv.Key);
                                }
                            }
                            return;
                        }
                        finally
                        {
                            if (lockTaken2)
                            {
                                Monitor.Exit(SubscibersMut);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string msg = "Disposing error. Error msg: ";
                        Log.WriteError(msg + ex.Message);
                    }
                    finally
                    {
                        disposed = true;
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(IitemsMut);
                    }
                }
            }
        }

        /// <summary>
        /// Repeated calls do nothing. Both threads are interrupted and joined before Dispose closes
        /// the handles they use. Interrupt takes effect only once a thread blocks, such as in
        /// WaitOne or Sleep.
        /// </summary>
        public override void Shutdown()
        {
            if (!Exit)
            {
                Exit = true;
                try
                {
                    if (UpdateThrd != null)
                    {
                        UpdateThrd.Interrupt();
                        UpdateThrd.Join();
                    }
                    if (NotificationEmulatorThrd != null)
                    {
                        NotificationEmulatorThrd.Interrupt();
                        NotificationEmulatorThrd.Join();
                    }
                }
                catch (Exception ex)
                {
                    string msg = "RaltaTo shutdown error. Error msg: ";
                    Log.WriteError(msg + ex.Message);
                }
                finally
                {
                    Dispose();
                }
            }
        }
    }
}
