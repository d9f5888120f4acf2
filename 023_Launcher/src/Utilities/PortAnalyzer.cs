/*
 * Reads the IPv4 TCP table from the Windows IP helper library, one row per listener or connection
 * with its owning process ID. It exposes the table either as a list of PortInfo or as a map from
 * process ID to local ports. Both public methods call _GetAllTcpConnections, which sizes a native
 * buffer, fills it and copies each row into a managed struct. When that read fails, the caller
 * gets an empty collection, and native and parsing errors are logged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using Lib;

namespace Launcher.Utilities
{
    public class PortAnalyzer
    {
        /// <summary>
        /// Returns 0 on success; given a null buffer, it writes the required size into dwOutBufLen.
        /// The enum argument picks the row format, so TCP_TABLE_CLASS must keep the native order.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable,
                                                       ref int dwOutBufLen,
                                                       bool sort,
                                                       int ipVersion,
                                                       TCP_TABLE_CLASS tblClass,
                                                       uint reserved = 0);

        /// <summary>
        /// Получить информацию о всех TCP подключениях
        /// </summary>
        public static List<PortInfo> GetAllTcpConnections()
        {
            List<PortInfo> result = new List<PortInfo>();
            PortAnalyzer portAnalyzer = new PortAnalyzer();
            MIB_TCPROW_OWNER_PID[] tTable = portAnalyzer._GetAllTcpConnections();
            if (tTable != null)
            {
                foreach (MIB_TCPROW_OWNER_PID row in tTable)
                {
                    try
                    {
                        // A row that fails to convert is logged and skipped, so the list can be
                        // shorter than the table.
                        result.Add(new PortInfo(row.LocalPort, (int)row.owningPid));
                    }
                    catch (Exception e)
                    {
                        Log.WriteError("Results add error " + e);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Groups local ports by owning process, adding one entry per row, so repeats are kept: PID
        /// 100 with two rows on port 80 gives {100: [80, 80]}.
        /// </summary>
        public static Dictionary<int, List<int>> GetAllTcpConnectedProcesses()
        {
            PortAnalyzer portAnalyzer = new PortAnalyzer();
            MIB_TCPROW_OWNER_PID[] tTable = portAnalyzer._GetAllTcpConnections();
            Dictionary<int, List<int>> processPortlist = new Dictionary<int, List<int>>();
            if (tTable != null)
            {
                foreach (MIB_TCPROW_OWNER_PID row in tTable)
                {
                    if (!processPortlist.ContainsKey((int)row.owningPid))
                    {
                        processPortlist[(int)row.owningPid] = new List<int>();
                    }
                    processPortlist[(int)row.owningPid].Add(row.LocalPort);
                }
            }
            return processPortlist;
        }

        /// <summary>
        /// Tries up to three times, returning the rows from the first successful read or null after
        /// three failures.
        /// </summary>
        protected MIB_TCPROW_OWNER_PID[] _GetAllTcpConnections()
        {
            MIB_TCPROW_OWNER_PID[] tTable = null;
            int AF_INET = 2;    // IP_v4
            int buffSize = 0;
            uint ret;
            
            // Получить необходимое количество памяти
            for(int i = 0; i<3; i++)
            {
                // This first call passes no buffer, only to learn the needed size in buffSize; its
                // return code is not checked.
                ret = GetExtendedTcpTable(IntPtr.Zero, ref buffSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
                // Adds room for 50 more rows of 24 bytes each (1200 bytes), in case connections
                // appear before the second call.
                buffSize += Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID)) * 50;
                IntPtr tcpTablePtr = Marshal.AllocHGlobal(buffSize);
                try
                {
                    ret = GetExtendedTcpTable(tcpTablePtr, ref buffSize, true, AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
                    // A non-zero code is logged and the loop retries with a fresh size query; the
                    // finally block still frees the buffer.
                    if (ret != 0)
                    {
                        int winapiError = Marshal.GetLastWin32Error();
                        Log.WriteError(String.Format("WINAPI method GetExtendedTcpTable returned NULL, error code = {0}, return code = {1}", winapiError, ret));
                        continue;
                    }
                    MIB_TCPTABLE_OWNER_PID table = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(tcpTablePtr, typeof(MIB_TCPTABLE_OWNER_PID));
                    // Rows start right after the 4-byte entry count.
                    IntPtr tableRowPtr = (IntPtr)((long)tcpTablePtr + Marshal.SizeOf(table.dwNumEntries));
                    tTable = new MIB_TCPROW_OWNER_PID[table.dwNumEntries];
                    for (int j = 0; j < (long)table.dwNumEntries; j++)
                    {
                        MIB_TCPROW_OWNER_PID row = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(tableRowPtr, typeof(MIB_TCPROW_OWNER_PID));
                        tTable[j] = row;
                        // Each row is 24 bytes: six 4-byte fields.
                        tableRowPtr = (IntPtr)((long)tableRowPtr + Marshal.SizeOf(row));
                    }        
                    return tTable;
                }
                catch (Exception e)
                {
                    Log.WriteError("Error " + e);
                }
                finally
                {
                    // Runs on every path, including return and continue, so only the copied
                    // managed rows outlive the buffer.
                    Marshal.FreeHGlobal(tcpTablePtr);
                }
            }
            return null;
        }

        // Перечисление форматов таблицы портов
        enum TCP_TABLE_CLASS
        {
            /// <summary>
            /// Values count from 0, so TCP_TABLE_OWNER_PID_ALL passes 5; the order must match the
            /// native enumeration.
            /// </summary>
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS,
            TCP_TABLE_OWNER_MODULE_ALL
        }

        // Формат описывающий строку TCP таблицы, в которой указан ID процесса
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPROW_OWNER_PID
        {
            /// <summary>
            /// Field order and sizes match the 24-byte native row, so PtrToStructure can copy it
            /// directly.
            /// </summary>
            public uint state;
            public uint localAddr;
            /// <summary>
            /// Each port arrives as 4 bytes, with the port in the first two in network byte order.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] localPort;
            public uint remoteAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] remotePort;
            public uint owningPid;

            /// <summary>
            /// The stored address value is passed unchanged to IPAddress.
            /// </summary>
            public IPAddress LocalAddress { get { return new IPAddress(localAddr); } }
            /// <summary>
            /// Swaps the two bytes before BitConverter reads them on a little-endian machine: bytes
            /// {0x1F, 0x90} become port 0x1F90, which is 8080.
            /// </summary>
            public ushort LocalPort { get { return BitConverter.ToUInt16(new byte[2] { localPort[1], localPort[0] }, 0); } }
            public IPAddress RemoteAddress { get { return new IPAddress(remoteAddr); } }
            public ushort RemotePort { get { return BitConverter.ToUInt16(new byte[2] { remotePort[1], remotePort[0] }, 0); } }
        }

        // Формат таблицы, в которой указан ID процесса
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPTABLE_OWNER_PID
        {
            /// <summary>
            /// Only the count is read from this struct; the rows are walked by pointer, and the
            /// inline row just mirrors the start of the native layout.
            /// </summary>
            public uint dwNumEntries;
            MIB_TCPROW_OWNER_PID table;
        }

    }

    /// <summary>
    /// Описывает сетевое подключение
    /// </summary>
    public class PortInfo
    {
        // Переменные об адресе клиента
        public int LocalPort;
        public int OwnerProcessID;
        public PortInfo(int localPort, int ownerProcessID)
        {
            this.LocalPort = localPort;
            this.OwnerProcessID = ownerProcessID;
        }
        /// <summary>
        /// Gives text such as {LocalPort: 8080, OwnerPID: 1234}; the doubled braces print literal
        /// braces.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{{LocalPort: {0}, OwnerPID: {1}}}", LocalPort, OwnerProcessID);
        }
    }


}
