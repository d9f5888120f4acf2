/*
 * Supplies a COM-visible icon overlay handler whose overlay icon is a fixed .ico file inside the
 * base class's folder path, and which identifies itself to the base class with the state tag "C".
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using QuadeBex;

namespace GalvoTor
{
    [Guid("0EB3F350-DE70-4A6E-9F82-36642FDEAE14")]
    [ComVisible(true)]
    public class SharedCompleteIconOverlayHandler : BaseIconOverlayHandler
    {
        public override string OverlayIconFilePath
        {
            get
            {
                // Path.Combine treats the base path as a folder, so a base of "icons" yields
                // "icons\sharedcomplete.ico".
                return Path.Combine(base.OverlayIconFilePath, IconName);
            }
        }

        public override string IconName
        {
            get
            {
                return "sharedcomplete.ico";
            }
        }

        protected override string StateTag
        {
            get
            {
                return "C";
            }
        }
    }
}
