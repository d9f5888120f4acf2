/*
 * A plain data holder for one browser: public fields for its supported type, name, paths, icon
 * data, HTTP associations and whether it is the default, with no behaviour.
 */
using System;
using Microsoft.Win32;
using System.IO;
using Lib;
using System.Security.Cryptography;
using System.Drawing.Imaging;

namespace Lib
{
  public class BrowserInfo
  {
    public SupportedBrowsersTypes       Type;
    public string                     FullName;
    public string                         Path;
    public string                     IconPath;
    public string                IconToPng64;
    public string           HttpAssociations;
    public bool                    IsDefault;
  }
}
