/*
 * Pairs a ManualResetEvent with the MethodParameters handed to a thread.
 */
using System.Threading;

namespace Launcher.Core
{
    public class ThreadParameters
    {        
        public ManualResetEvent Active;
        public MethodParameters Parameters;

        public ThreadParameters() { }
    }
}
