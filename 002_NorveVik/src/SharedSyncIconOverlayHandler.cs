/*
 * Defines a COM-visible icon overlay handler that gives its base class the sharedsync.ico icon and
 * the state tag "S".
 */
using System.IO;
using System.Runtime.InteropServices;

using QuadeBex;

namespace NorveVik
{
    [Guid("5DC0C2B8-EE90-4262-AD6D-AB2428321F28")]
    [ComVisible(true)]
    public class SharedSyncIconOverlayHandler : BaseIconOverlayHandler
    {
        /// <summary>
        /// The base class's path is used as the folder, and the icon name is appended to it.
        /// </summary>
        public override string OverlayIconFilePath { get { return Path.Combine(base.OverlayIconFilePath, IconName); } }
        public override string IconName { get { return "sharedsync.ico"; } }
        protected override string StateTag { get { return "S"; } }
    }
}
