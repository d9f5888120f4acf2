using System.Drawing;
using System.IO;

namespace Plugin.Scanner.Properties
{
    /// <summary>
    /// The part's resources: ScanIcon, the icon of the proxy window, is Resources/ScanIcon.ico (a
    /// blank placeholder) embedded under the name below.
    /// </summary>
    internal static class Resources
    {
        internal static Icon ScanIcon
        {
            get
            {
                using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("Plugin.Scanner.Properties.ScanIcon.ico"))
                    return new Icon(stream);
            }
        }
    }
}
