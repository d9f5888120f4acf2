using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NamedPipe;
using QuadeBex;
using Xunit;

namespace Tests
{
    public class SharedLibrariesTests
    {
        private static readonly string Out = Path.GetDirectoryName(typeof(NamedPipesClient).Assembly.Location);

        [Fact]
        public void NamedPipeClientInAnotherProcessGetsTheServersAnswer()
        {
            string received = null;
            int serverId = -1;
            NamedPipesDispatcher.MessageCallback onMessage = (listener, data, size) =>
            {
                var bytes = new byte[size];
                Marshal.Copy(data, bytes, 0, (int)size);
                received = Encoding.Unicode.GetString(bytes);
                var answer = Encoding.Unicode.GetBytes("ответ на " + received);
                IntPtr ptr = Marshal.AllocCoTaskMem(answer.Length);
                Marshal.Copy(answer, 0, ptr, answer.Length);
                NamedPipesDispatcher.ServerSend(serverId, listener, ptr, (ulong)answer.Length);
                Marshal.FreeCoTaskMem(ptr);
            };
            NamedPipesDispatcher.NotifyCallback onNotify = (listener, type) => { };
            serverId = NamedPipesDispatcher.CreateServer(2, onMessage, onNotify, onNotify);
            Assert.True(serverId >= 0);
            Assert.True(NamedPipesDispatcher.StartServer(serverId));
            try
            {
                string output = StandIns.Run("csharp",
                    "-r:" + Path.Combine(Out, "Lib.dll") + " -r:" + Path.Combine(Out, "NamedPipe.dll") +
                    " -e \"System.Console.OutputEncoding = System.Text.Encoding.UTF8; print(new NamedPipe.NamedPipesClient().Send(\\\"запрос\\\", 10000));\"");
                Assert.Equal("запрос", received);
                Assert.Equal("ответ на запрос", output.Trim());
            }
            finally
            {
                NamedPipesDispatcher.StopServer(serverId);
                NamedPipesDispatcher.RemoveServer(serverId);
            }
            GC.KeepAlive(onMessage);
            GC.KeepAlive(onNotify);
        }

        [Fact]
        public void OverlayHandlersReadTheStatesTheDiskClientWrites()
        {
            string syncPath = @"C:\Sync" + Guid.NewGuid().ToString("N");
            string userMap = string.Format(SharedMemoryHelper.UserFileMapNameTemplate, BaseIconOverlayHandler.GetMd5HashOfString("account"));
            IntPtr common = IntPtr.Zero, user = IntPtr.Zero;
            try
            {
                var states = new Dictionary<string, string>
                {
                    { BaseIconOverlayHandler.GetKeyAsStringFromPath(@"\Dir\File.txt"), "c" },
                    { "ca562f134d9ce831b8306dd729fc31bf", "s" },
                };
                SharedMemoryHelper.WriteBytesOfSharedMemoryAtOnce(userMap, BaseIconOverlayHandler.ConvertMd5HashDictionaryToRawBytes(states), ref user);
                var commonBytes = new byte[4096];
                Encoding.Unicode.GetBytes(";" + syncPath + "|" + userMap + ";").CopyTo(commonBytes, 0);
                SharedMemoryHelper.WriteBytesOfSharedMemoryAtOnce(SharedMemoryHelper.CommonFileMapName, commonBytes, ref common);

                var complete = new TelnoLia.CompleteIconOverlayHandler();
                var sync = new MiteRen.SyncIconOverlayHandler();
                Assert.Equal((int)HRESULT.S_OK, complete.IsMemberOf(syncPath + @"\dir\file.txt", 0));
                Assert.Equal((int)HRESULT.S_FALSE, sync.IsMemberOf(syncPath + @"\dir\file.txt", 0));
                // A path without an entry of its own takes the state of its sync folder.
                Assert.Equal((int)HRESULT.S_OK, sync.IsMemberOf(syncPath + @"\other.txt", 0));
                Assert.Equal((int)HRESULT.S_FALSE, sync.IsMemberOf(@"C:\Elsewhere\other.txt", 0));
                Assert.Equal((int)HRESULT.S_FALSE, new BaseIconOverlayHandler().IsMemberOf(syncPath + @"\other.txt", 0));
            }
            finally
            {
                SharedMemoryHelper.CloseHandle(user);
                SharedMemoryHelper.CloseHandle(common);
            }
        }

        [Fact]
        public void SyncPathsComeFromTheCommonFile()
        {
            Directory.CreateDirectory(BaseIconOverlayHandler.DefaultPath);
            File.WriteAllText(BaseIconOverlayHandler.PathToFileWithSyncFolders, @";C:\A;;D:\B b;");
            Assert.Equal(new[] { @"C:\A", @"D:\B b" }, BaseIconOverlayHandler.GetSyncPathsFromCommonFile());
        }
    }
}
