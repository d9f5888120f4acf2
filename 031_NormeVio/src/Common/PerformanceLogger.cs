using System;
using System.Diagnostics;

namespace NormeVio.Common
{
    /// <summary>
    /// Logs how long the block of a using statement took, under the given name or the name of
    /// the calling method.
    /// </summary>
    public class PerformanceLogger : IDisposable
    {
        private readonly string _name;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public PerformanceLogger()
        {
            var method = new StackFrame(1).GetMethod();
            _name = method == null ? string.Empty : method.DeclaringType.Name + "." + method.Name;
        }

        public PerformanceLogger(string name)
        {
            _name = name;
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            LogWriter.Instance.Write(string.Format("{0}: {1} ms", _name, _stopwatch.ElapsedMilliseconds), LogType.Performance);
        }
    }
}
