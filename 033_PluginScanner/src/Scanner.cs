/*
 * Scans pages from TWAIN sources into a list of native DIB handles, shows them as base64 JPEG, and
 * packs them into one temp file. Two session-local named mutexes coordinate plugin instances: one
 * serializes device listing, the other marks the scanner as in use during listing or scanning. A
 * hidden off-screen proxy window with a fixed caption parents each acquisition and signals a
 * running scan. The usual order is selectDevice, then one or more scan calls, then showImage or
 * deleteScan, and finally upload, which saves every page and frees them all.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Text;
using System.Threading;

using SevenZip;

using Plugin.Scanner.Atalasoft.EZTwain;
using System.Diagnostics;
using Lib;
using Json;
using System.Dynamic;
using System.Collections.Generic;

namespace Plugin.Scanner
{
    /// <summary>
    /// Settings saved under the assembly name; the constructor falls back to these defaults when
    /// loading throws.
    /// </summary>
    public class ScannerSettings
    {
        public String LAST_SCANNER_NAME;
        public Int32 LOG_LEVEL;

        public ScannerSettings()
        {
            LAST_SCANNER_NAME = String.Empty;
            LOG_LEVEL = 0;
        }
    }

    public class RequestParams
    {
        public String idControl;
        public String fileName;
        public String targetURL;
        public String method;
        public String XSBISSessionID;
        public String postName;
        public JsonObject requestParams;
        public JsonObject fileParams;
    }

    public class Scanner: ISBISPlugin
    {
        /// <summary>
        /// Fixed names joined to the temp folder, so each save overwrites the output of the
        /// previous one.
        /// </summary>
        private string ZIP_FILENAME = "pack.zip";
        private string JPG_FILENAME = "scan.jpg";
        private string PDF_FILENAME = "scan.pdf";

        private String WIA_SCANER_PREFIX = "WIA";
        /// <summary>
        /// ScanAlreadyRunning looks up windows by this caption to tell whether a scan window is
        /// open.
        /// </summary>
        private String PROXY_WINDOW_CAPTION = Application.ProductName + " - Сканирование";
        /// <summary>
        /// The Local\ prefix scopes both mutexes to the current Windows session.
        /// </summary>
        private String USES_SCAN_MUTEX_NAME = @"Local\TORVOVIA_PLUGIN_SCANNER_MUTEX";
        private String GET_SCDEV_MUTEX_NAME = @"Local\TORVOVIA_PLUGIN_SDEVICE_MUTEX";
        
        private bool createZipFile;

        private String selScannerName;

        private Form proxyWindow;
        private IntPtr proxyWindowHandle;

        ScannerSettings scannerSettings;

        /// <summary>
        /// Holds native DIB handles in scan order; the last one is the page called "currentScan".
        /// Handles leave the list only through deleteScan or deleteAll, which free them.
        /// </summary>
        List<IntPtr> hdib_list = new List<IntPtr>();


        public Scanner(JsonObject Params)
        {
            try
            {
                // Any failure while loading settings, such as none being stored yet, falls back to
                // the defaults.
                scannerSettings = GetSettings<ScannerSettings>(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name.ToString());
            }
            catch
            {
                scannerSettings = new ScannerSettings();
            }

            string logFolder = string.Format("{0}\\Log\\", AppDomain.CurrentDomain.BaseDirectory);
            // Logging is set up before the license call, so that call can already be logged.
            EZTwain.SetLogFolder(logFolder);
            EZTwain.LogFile(scannerSettings.LOG_LEVEL);
            EZTwain.UniversalLicense(@"YOUR_LICENSE_NAME", 0);
            
            selScannerName = scannerSettings.LAST_SCANNER_NAME;

            if(Params.ContainsKey("createZip"))
                createZipFile = (Params["createZip"] as JsonBoolean).Value;
        }

        /// <summary>
        /// Reports a scan as running when a window with the proxy caption exists, or when this
        /// instance still has a proxy handle; in the second case it also raises that window.
        /// </summary>
        private bool ScanAlreadyRunning()
        {
            if(!Helpers.IsWindowExist(PROXY_WINDOW_CAPTION))
            {
                if(proxyWindowHandle == IntPtr.Zero)
                {
                    return false;
                }
                else
                {
                    Helpers.SetWindowTop(proxyWindowHandle);
                    return true;
                }
            }
            
            return true;
        }

        /// <summary>
        /// While a scan runs, only the selected name is returned. Otherwise it waits without limit
        /// for the listing mutex, then tries the scanner mutex for 1 ms. If the scanner is busy,
        /// the result is again just the selected name.
        /// </summary>
        public List<String> getDeviceNames()
        {
            List<String> strList = new List<String>();
            List<String> strWIAList = new List<String>();
            
            if(ScanAlreadyRunning())
            {
                strList.Add(selScannerName);
            }
            else
            {
                Mutex getSCDevMutex = new Mutex(false, GET_SCDEV_MUTEX_NAME);
                getSCDevMutex.WaitOne();

                Mutex usesScanMutex = new Mutex(false, USES_SCAN_MUTEX_NAME);
                if(usesScanMutex.WaitOne(1))
                {
                    StringBuilder _builder = new StringBuilder();
                    if(EZTwain.GetSourceList())
                    {
                        // Gives GetNextSourceName at least 64 characters of capacity before each
                        // name is written.
                        _builder.EnsureCapacity(64);
                        while (EZTwain.GetNextSourceName(_builder))
                        {
                            String name = _builder.ToString();
                            if(name.StartsWith(WIA_SCANER_PREFIX))
                            {
                                strWIAList.Add(name);
                            }
                            else
                            {
                                strList.Add(name);
                            }
                            _builder.EnsureCapacity(64);
                        }
                    }
                    usesScanMutex.ReleaseMutex();
                }
                else
                {
                    strList.Add(selScannerName);
                }
                getSCDevMutex.ReleaseMutex();
                
                // WIA sources are used only when no other source exists. Example: "WIA-A" and
                // "Canon" yield ["Canon"], while "WIA-A" alone yields ["WIA-A"].
                if(strList.Count == 0 && strWIAList.Count > 0)
                {
                    return strWIAList;    
                }
            }

            return strList;
        }

        public String getLastSelectedDevice()
        {
            return scannerSettings.LAST_SCANNER_NAME;
        }

        /// <summary>
        /// Checks the name against a fresh device listing and saves it only if it is present.
        /// </summary>
        public bool selectDevice(String scannerName)
        {
            if (!string.IsNullOrEmpty(scannerName) && getDeviceNames().Contains(scannerName))
            {
                selScannerName = scannerName;
                scannerSettings.LAST_SCANNER_NAME = selScannerName;
                SetSettings(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name.ToString(), scannerSettings);
                return true;
            }
            else
            {
                return false;
            }
        }

        public String availableParams()
        {
            string js = "{}";

            return js;
        }
       
        public String getParams()
        {
            string js = "{}";

            return js;
        }
        
        public bool setParams(String jsonParams)
        {
            return true;
        }
        
        public bool isBadParams()
        {
            return false;
        }

        /// <summary>
        /// Builds comma-separated IDs for every page but the last, which is named "currentScan".
        /// Example: 3 pages gives i=2 and "0,1,currentScan". With 0 or 1 page the loop does not
        /// run, so the result is just "currentScan".
        /// </summary>
        public String getScanFiles()
        {
            String scanFiles = String.Empty;
            for(int i = hdib_list.Count-1, j = 0; j < i; j++)
            {
                scanFiles += Convert.ToString(j) + ",";
            }
            scanFiles += "currentScan";

            return scanFiles;
        }
        /// <summary>
        /// "currentScan" maps to the last page. A numeric ID outside the list falls back to page 0,
        /// and a non-numeric ID throws in Convert.ToInt32.
        /// </summary>
        public String showImage(String scanId)
        {
            if(hdib_list.Count > 0)
            {
                int idx = (scanId == "currentScan") ? (hdib_list.Count - 1) : (Convert.ToInt32(scanId));
                idx = (idx < 0 || idx >=hdib_list.Count) ? 0 : idx;

                Image im = EZTwain.DIB_ToImage(hdib_list[idx]);

                MemoryStream ms = new MemoryStream();
                im.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                return  Convert.ToBase64String(ms.ToArray());
            }
            
            return String.Empty;        
        }
        
        public bool deleteScan(String strId)
        {
            int id = -1;

            // "currentScan" is the last page, as getScanFiles names it. A null string converts to
            // 0. After RemoveAt, later pages shift down one, so IDs from an earlier getScanFiles
            // call no longer match.
            id = (strId == "currentScan") ? (hdib_list.Count - 1) : Convert.ToInt32(strId);

            if (id >= 0 && id < hdib_list.Count)
            {
                EZTwain.DIB_Free(hdib_list[id]);
                hdib_list.RemoveAt(id);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Placed at (-200,-200) so it stays off screen but still has a real handle to pass as the
        /// parent for acquisition.
        /// </summary>
        private void CreateProxyWindow()
        {
            proxyWindow = new Form();
            proxyWindow.Icon = global::Plugin.Scanner.Properties.Resources.ScanIcon;
            proxyWindow.Text = PROXY_WINDOW_CAPTION;
            proxyWindow.StartPosition = FormStartPosition.Manual;
            proxyWindow.Location = new Point(-200, -200);
            proxyWindow.Width = 100;
            proxyWindow.Height = 100;
            proxyWindow.Show();
            BringToFront();
            proxyWindowHandle = proxyWindow.Handle;
        }
        /// <summary>
        /// Clearing the handle lets ScanAlreadyRunning report false again once the window is gone.
        /// </summary>
        private void CloseProxyWindow()
        {
            proxyWindow.Close();
            proxyWindow = null;
            proxyWindowHandle = IntPtr.Zero;
        }
        
        /// <summary>
        /// Runs only if this call gets the scanner mutex within 1 ms, a scanner is selected and no
        /// proxy window is active.
        /// </summary>
        public bool scan()
        {
            using(Mutex usesScanMutex = new Mutex(false, USES_SCAN_MUTEX_NAME))
            {
                bool owned = usesScanMutex.WaitOne(1);
                if (owned && !String.IsNullOrEmpty(selScannerName) && !ScanAlreadyRunning())
                {
                    if(EZTwain.OpenSource(selScannerName))
                    {
                        CreateProxyWindow();
                        // For non-WIA sources with a feeder, AcquireToArray collects up to 255
                        // pages in one pass and skips zero handles. Other sources give a single
                        // page through Acquire.
                        if(!selScannerName.StartsWith(WIA_SCANER_PREFIX) && EZTwain.HasFeeder())
                        {
                            IntPtr[] hdibs = new IntPtr[255];
                            int n = EZTwain.AcquireToArray(proxyWindowHandle, hdibs, hdibs.Length);
                                
                            for(int i = 0; i < n; i++)
                            {
                                if (hdibs[i] != IntPtr.Zero)
                                {
                                    hdib_list.Add(hdibs[i]);
                                }
                            }
                        }
                        else
                        {
                            IntPtr hdib;
                            hdib = EZTwain.Acquire(proxyWindowHandle);
                            if (hdib != IntPtr.Zero)
                            {
                                hdib_list.Add(hdib);
                            }
                        }
                        
                        // The source is closed and the source manager unloaded after every
                        // acquisition, before the proxy window goes away.
                        EZTwain.CloseSource();
                        EZTwain.UnloadSourceManager();

                        CloseProxyWindow();
                    }
                    usesScanMutex.ReleaseMutex();

                    // The count includes pages from earlier scans, so a scan that adds nothing
                    // still returns true if earlier pages remain and no error is recorded.
                    bool result = (EZTwain.LastErrorCode() == 0) && (hdib_list.Count > 0);
                    return result;
                }
                else
                {
                    // The mutex is released only if this call holds it; releasing a mutex the
                    // thread does not own throws.
                    if (owned)
                        usesScanMutex.ReleaseMutex();
                    if(proxyWindow != null)
                    {
                        BringToFront();
                        return false;
                    }
                }
            }
            return false;
        }

        delegate void BringToFrontCallback();
        /// <summary>
        /// Re-invokes itself on the proxy window's UI thread when needed. Setting TopMost on and
        /// then off raises the window without leaving it pinned on top.
        /// </summary>
        private void BringToFront()
        {
            if (proxyWindow.InvokeRequired)
            {
                proxyWindow.Invoke(new BringToFrontCallback(BringToFront));
                return;
            }
            proxyWindow.TopMost = true;
            proxyWindow.TopMost = false;
        }
                
        /// <summary>
        /// Frees each handle before clearing the list, so no native image outlives its entry.
        /// </summary>
        public bool deleteAll()
        {
            for (int i = 0; i < hdib_list.Count; i++)
            {
                EZTwain.DIB_Free(hdib_list[i]);
            }

            hdib_list.Clear();

            return true;
        }

        /// <summary>
        /// When the write returns -3, a gray-scaled copy is written to the same file and that copy
        /// is freed. The method returns true whatever the write results were.
        /// </summary>
        bool SaveScanToJPEG(IntPtr hdib, String filename)
        {
            int res = EZTwain.DIB_WriteToFilename(hdib, filename);
            if (res == -3)
            {
                IntPtr hdibgray = EZTwain.DIB_ScaleToGray(hdib, 1);
                EZTwain.DIB_WriteToFilename(hdibgray, filename);
                EZTwain.DIB_Free(hdibgray);
            }

            return true;
        }

        /// <summary>
        /// One page gives scan.jpg. Several pages give a zip of Scan0.jpg, Scan1.jpg and so on when
        /// createZipFile is set, and otherwise a multipage PDF. No pages, or any exception while
        /// zipping, gives an empty string.
        /// </summary>
        string SaveAllScan()
        {
            String scanFilename = String.Empty;
            
            if(hdib_list.Count == 1)
            {
                scanFilename = Path.Combine(Path.GetTempPath(), JPG_FILENAME);
                SaveScanToJPEG(hdib_list[0], scanFilename);
            }
            else if(hdib_list.Count > 0)
            {
                if (createZipFile)
                {
                    scanFilename = Path.Combine(Path.GetTempPath(), ZIP_FILENAME);
                    try
                    {
                        List<String> fileList = new List<String>(hdib_list.Count);
                        for (int i = 0; i < hdib_list.Count; i++)
                        {
                            String filename = Path.Combine(Path.GetTempPath(), "Scan" + Convert.ToString(i) + ".jpg");

                            SaveScanToJPEG(hdib_list[i], filename);

                            fileList.Add(filename);
                        }
                        Stopwatch sw = Stopwatch.StartNew();
                        SevenZipCompressor zip = new SevenZipCompressor();
                        zip.CompressionMode = CompressionMode.Create;
                        zip.ArchiveFormat = OutArchiveFormat.Zip;
                        zip.CompressionMethod = CompressionMethod.Default;
                        zip.CompressionLevel = CompressionLevel.Fast;

                        zip.CompressFiles(scanFilename, fileList.ToArray());
                        sw.Stop();
                        Console.WriteLine("Scanner.SaveAllScan: " + Helpers.GetCompressInfo(scanFilename, zip.ArchiveFormat.ToString(), zip.CompressionMethod.ToString(), zip.CompressionLevel.ToString(), sw.Elapsed, fileList.ToArray()));
                    }
                    catch
                    {
                        scanFilename = String.Empty;
                    }
                }
                else
                {
                    scanFilename = Path.Combine(Path.GetTempPath(), PDF_FILENAME);
                    // Turns appending off before BeginMultipageFile so the PDF begins fresh rather
                    // than continuing an existing file; each page is then written in list order.
                    EZTwain.SetFileAppendFlag(false);
                    EZTwain.BeginMultipageFile(scanFilename);
                    for (int i = 0; i < hdib_list.Count; i++)
                    {
                        EZTwain.DibWritePage(hdib_list[i]);
                    }
                    EZTwain.EndMultipageFile();
                }
            }

            return scanFilename;
        }

        /// <summary>
        /// All pages are freed even if saving failed. The caller gets the temp file path, or an
        /// empty string if nothing was saved.
        /// </summary>
        public String upload(String idControl)
        {
            String scanFilename = SaveAllScan();

            deleteAll();

            return scanFilename;               
        }
    }
}
