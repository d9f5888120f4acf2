/*
 * Provides a COM-visible icon overlay handler whose icon path is the base class path joined with
 * its own icon file name, tagged with state B.
 */
namespace MelreTor
{
    using System;
    using System.Runtime.InteropServices;
    using QuadeBex;
    using System.IO;

    [Guid("267c48a0-e66d-4afe-b945-566759f3f9fc")]
    [ComVisible(true)]
    public class SharedBrokenIconOverlayHandler : BaseIconOverlayHandler
    {
        public override string OverlayIconFilePath
        {
            get
            {
                // The base value serves as the leading folder, so this yields that path followed
                // by sharedbroken.ico.
                return Path.Combine(base.OverlayIconFilePath, this.IconName);
            }
        }

        public override string IconName
        {
            get
            {
                return @"sharedbroken.ico";
            }
        }

        protected override string StateTag
        {
            get
            {
                return "B";
            }
        }
    }
}
