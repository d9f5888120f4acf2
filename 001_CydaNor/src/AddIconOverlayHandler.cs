/*
 * Specializes the base overlay handler, exposed to COM under a fixed GUID, to supply the "add.ico"
 * icon and the state tag "a".
 */
using QuadeBex;
using System;
using System.Runtime.InteropServices;

namespace CydaNor
{

    [ComVisible(true)]
    [Guid("4a32e561-babd-4958-b7d8-00688a1ff70f")]
    public class AddIconOverlayHandler : BaseIconOverlayHandler
    {
        public override string OverlayIconFilePath
        {
            get
            {
                // The base path is treated as a folder, so a base of "icons" gives "icons\add.ico"
                // on Windows.
                return System.IO.Path.Combine(base.OverlayIconFilePath, IconName);
            }         
        } 

        public override string IconName
        {
            get
            {
                return "add.ico";
            }
        }

        protected override string StateTag { get { return "a"; } }
    }
}
