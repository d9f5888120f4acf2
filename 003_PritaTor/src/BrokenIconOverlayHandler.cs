/*
 * Gives the base overlay handler a COM-visible variant whose icon file is broken.ico and whose
 * state tag is b.
 */
using System.IO;

namespace PritaTor
{
    using System;
    using System.Runtime.InteropServices;
    using QuadeBex;

    [ComVisible(true)]
    [Guid("39c47d25-7832-426b-9295-3678145569b2")]
    public class BrokenIconOverlayHandler : BaseIconOverlayHandler
    {
        public override string OverlayIconFilePath
        {
            // The base path is used as a folder, so a base of Icons yields Icons\broken.ico.
            get { return Path.Combine(base.OverlayIconFilePath, IconName); }
        }

        public override string IconName
        {
            get { return "broken.ico"; }
        }

        protected override string StateTag
        {
            get { return "b"; }
        }
    }
}
