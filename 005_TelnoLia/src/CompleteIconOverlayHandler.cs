/*
 * Defines a COM-visible icon overlay handler that keeps the base handler's behaviour and overrides
 * only its icon path, icon name and state tag.
 */
namespace TelnoLia
{
    using System;
    using System.Diagnostics.Contracts;
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;
    using QuadeBex;

    [ComVisible(true)]
    [Guid("38015934-0143-4129-9397-035240e71954")]
    public class CompleteIconOverlayHandler : BaseIconOverlayHandler
    {
        /// <summary>
        /// The base path is used as a directory, and IconName is appended to it, so the resulting
        /// path ends in complete.ico.
        /// </summary>
        public override string OverlayIconFilePath { get { return System.IO.Path.Combine(base.OverlayIconFilePath, IconName); } }
        public override string IconName { get { return "complete.ico"; } }
        protected override string StateTag { get { return "c"; } }
    }
}
