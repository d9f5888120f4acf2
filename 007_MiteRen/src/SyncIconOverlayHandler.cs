/*
 * Gives the shared icon overlay base class the sync state's icon file, icon name and state tag.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

using QuadeBex;

namespace MiteRen
{
    /// <summary>
    /// This fixed GUID is the class's COM identity, so changing it breaks existing registrations.
    /// </summary>
    [Guid("4ecdfd5f-02b3-40ae-86fa-f6c0f3189c8a")]
    [ComVisible(true)]
    public class SyncIconOverlayHandler : BaseIconOverlayHandler
    {
        #region BaseIconOverlayhandler
        public override string OverlayIconFilePath
        {
            get
            {
                // Appends IconName to the base path, so renaming the icon only needs IconName
                // changed.
                return Path.Combine(base.OverlayIconFilePath, IconName);
            }
        }
        public override string IconName
        {
            get
            {
                return "sync.ico";
            }
        }
        #endregion

        #region BaseIconOverlayHandler 
        protected override String StateTag
        {
            get { return "s"; }
        }
        #endregion
    }
}
