using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Launcher.Utilities
{
    /// <summary>
    /// Самопроверка: можно ли занять порты, нужные слушателям лаунчера.
    /// </summary>
    public class SelfCheck
    {
        /// <summary>
        /// Неудачные проверки, по одной на каждый занятый порт.
        /// </summary>
        public List<SelfCheckResult> FailedSelfCheckResults { get; private set; }

        /// <summary>
        /// Все проверки прошли.
        /// </summary>
        public bool IsSelfCheckAccepted
        {
            get { return FailedSelfCheckResults.Count == 0; }
        }

        public SelfCheck()
        {
            FailedSelfCheckResults = new List<SelfCheckResult>();
        }

        /// <summary>
        /// Пробует занять порт на 127.0.0.1 и сразу освобождает его. При неудаче добавляет
        /// результат; с analyzeProblem отчет называет процессы, которые держат порт.
        /// </summary>
        public void CheckTcpPort(int port, bool analyzeProblem)
        {
            try
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
            }
            catch (SocketException ex)
            {
                string report = String.Format("Порт {0} недоступен ({1}).", port, ex.SocketErrorCode);
                if (analyzeProblem)
                {
                    foreach (PortInfo portInfo in PortAnalyzer.GetAllTcpConnections())
                    {
                        if (portInfo.LocalPort == port)
                        {
                            report += String.Format(" Порт занят процессом {0} (PID {1}).", Process.GetProcessById(portInfo.OwnerProcessID).ProcessName, portInfo.OwnerProcessID);
                        }
                    }
                }
                FailedSelfCheckResults.Add(new SelfCheckResult(report));
            }
        }

        /// <summary>
        /// Название ОС из реестра Windows, а где его нет, строка версии среды.
        /// </summary>
        public static string GetOSName()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                return key == null ? Environment.OSVersion.VersionString : (string)key.GetValue("ProductName", Environment.OSVersion.VersionString);
            }
        }
    }

    /// <summary>
    /// Неудачная проверка самопроверки.
    /// </summary>
    public class SelfCheckResult
    {
        /// <summary>
        /// Описание проблемы для пользователя.
        /// </summary>
        public string AnalizeProblemReport { get; private set; }

        public SelfCheckResult(string analizeProblemReport)
        {
            AnalizeProblemReport = analizeProblemReport;
        }
    }
}
