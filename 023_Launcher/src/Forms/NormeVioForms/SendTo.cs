/*
 * Shows a folder tree in an HTML page and copies a given list of files and folders into the folder
 * the user picks. The page asks for tree nodes through the gateway's OnGetPathSendTo event. Each
 * request runs on a background thread that lists non-hidden subfolders, numbers them with a
 * growing counter and builds JSON nodes. It hands them to the page as "Init" when the requested
 * path is empty, or as "LoadFolders" for an expanded node. OnSetSendToPath records the page's
 * choice in SelectedPath, and Save starts a background copy of every entry in Objects into that
 * folder, then closes without waiting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Json;
using Lib;

namespace Launcher.Forms.NormeVioForms
{
    public class SendTo : TORVOVIADiskForm
    {
        /// <summary>
        /// The node numbered 1 is shown with ROOT_NAME instead of its folder name and is always
        /// marked as loaded.
        /// </summary>
        private const int ROOT_ID = 1;
        private const string ROOT_NAME = "СБИС.Диск";
        
        /// <summary>
        /// Public, so callers can read the destination; the gateway event writes it from the page's
        /// choice.
        /// </summary>
        public string SelectedPath = string.Empty;
        /// <summary>
        /// Items to copy, taken from the constructor; each item's string form is used as its path.
        /// </summary>
        private JsonArray Objects;

        /// <summary>
        /// Holds only the latest loader thread, since each request starts a new one.
        /// </summary>
        private System.Threading.Thread FormThread;
        /// <summary>
        /// Counter shared by all loader threads and never reset, so node IDs stay unique across
        /// requests for the life of the form.
        /// </summary>
        private int _elementID;

        private System.ComponentModel.IContainer components;
        private EllipseButton Save;
        
        public SendTo(GuiGateway guiGateway, string pathOpenFolder, JsonArray jsonArray) : base(guiGateway)
		{
			InitializeComponent();
			
			headerPanel.SetCaptionLabelAutoSize(true);
			headerPanel.CaptionText = "Отправить в";
            headerPanel.CloseButtonClicked += new EventHandler(headerPanel_CloseButtonClick);

            webBrowser.ObjectForScripting = guiGateway;
            // The page is looked up under a GUI folder next to the executable.
            string htmlPath = Path.Combine(Path.Combine(Application.StartupPath, "GUI"), "NormeVio\\SendTo\\SendTo.html");
            if (IsWebBrowserAvailable())
            {
                if (File.Exists(htmlPath))
                {
                    webBrowser.Navigate(htmlPath);
                }
                else
                {
                    webBrowser.DocumentText = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Strict//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd\"><html><body>Can't load gui</body></html>";
                }
            }

            // The handler gets the folder to expand and the page's ID for that node; an empty path
            // means the first load of pathOpenFolder.
            guiGateway.OnGetPathSendTo += (string path, int _parentID) =>
                {
                    FormThread = new Thread(() =>
                        {
                            try
                            {
                                var result = new JsonArray();
                                var pathFolders = new List<string>();
                                var init = string.IsNullOrEmpty(path);
                                // On init the opened folder goes first, so it takes the next ID,
                                // which is ROOT_ID (1) on the first request.
                                if (init) pathFolders.Add(pathOpenFolder);

                                GetFolders(pathFolders, init ? pathOpenFolder : path);
                                foreach (var pathFolde in pathFolders)
                                {
                                    var parentID = _parentID;
                                    var elemID = ++_elementID;
                                    var directoryInfo = new DirectoryInfo(pathFolde);

                                    // For init nodes the parent is found by path among the nodes
                                    // already built, and the root finds none, so it gets 0.
                                    // Example: root C:\A is ID 1, and C:\A\B then matches "C:\A" +
                                    // "\B" and gets parent 1. Other requests use the page's
                                    // _parentID.
                                    if (init)  parentID = GetParentID(result, directoryInfo);

                                    result.Add(GetJson(directoryInfo, parentID, elemID));
                                }

                                SetTree(init ? "Init" : "LoadFolders", result);
                            }
                            catch (ThreadAbortException ex)
                            {
                                Log.WriteInfo (ex.Message);
                            }
                            catch (Exception ex)
                            {
                                Log.WriteError(ex.Message);
                            }
                        }) {IsBackground = true};
                    FormThread.Start();
                };
            guiGateway.OnSetSendToPath += path =>
                {
                    SelectedPath = path;
                };
            Objects = jsonArray;
            // Until the page picks a folder the objects go to the opened folder, the root of its tree.
            SelectedPath = pathOpenFolder;
		}

        private void SetTree(string nameMetod, JsonArray result)
        {
            // Serialized on the calling worker thread; only the script call moves to the UI
            // thread. The result is dropped when no handle exists yet or the page is not loaded.
            var jsonWriter = new JsonWriter();
            result.Write(jsonWriter);

            if (IsHandleCreated)
            {
                Invoke(new EventHandler((e, m) =>
                {
                    if (DocumentLoaded)
                        webBrowser.Document.InvokeScript(nameMetod, new object[] { jsonWriter.ToString() });
                }));
            }
        }

        private int GetParentID(JsonArray result, DirectoryInfo directoryInfo)
        {
            var parentID = 0;

            foreach (JsonObject jsonObject in result)
            {
                // A node matches only when the folder's full name equals that node's path plus a
                // backslash and the folder name, which makes it the direct parent.
                if (jsonObject["path"] + @"\" + directoryInfo.Name != directoryInfo.FullName) continue;

                // Takes the first match; the result stays 0 when nothing matches.
                parentID = int.Parse(jsonObject["id"].ToString());
                break;
            }

            return parentID;
        }

        private JsonObject GetJson(DirectoryInfo directoryInfo, int idParent, int idElement)
        {
            var result = new JsonObject();
            var isLock = false;
            try
            {
                // isLock is true when the folder has subfolders. An error while reading them is
                // logged and leaves it false, so the node looks like a leaf.
                isLock = directoryInfo.GetDirectories().Length != 0;
            }
            catch (Exception ex)
            {
                Log.WriteError($"object - {directoryInfo.FullName} : error - {ex.ToString()}");
            }

            // The root is always marked as loaded, because its children come with it in the same
            // Init batch.
            if (idElement == ROOT_ID)
            {
                result.Add("title", ROOT_NAME);
                result.Add("isLoad", true);
            }
            else
            {
                result.Add("title", directoryInfo.Name);
                result.Add("isLoad", !isLock);
            }

            result.Add("path", directoryInfo.FullName);
            result.Add("id", idElement);
            // A parent of 0 means top level, so the key is left out.
            if (idParent != 0)
            {
                result.Add("parent", idParent);
            }
            result.Add("parent@", isLock);


            return result;
        }

        private void GetFolders(List<string> result, string pathOpenFolder)
        {
            // Paths are collected first and appended only after the listing succeeds, so a failure
            // adds no partial set for that folder.
            var listFolders = new List<string>();

            try
            {
                var directories = new DirectoryInfo(pathOpenFolder).GetDirectories();

                foreach (var directoryInfo in directories)
                {
                    if ((directoryInfo.Attributes & FileAttributes.Hidden) != 0) continue;
                    listFolders.Add(directoryInfo.FullName);
                }
				
                result.AddRange(listFolders);
            }
            catch (Exception ex)
            {
                Log.WriteError($"object - {pathOpenFolder} : error - {ex.ToString()}");
            }
        }

        private void headerPanel_CloseButtonClick(object sender, EventArgs e)
        {
            Close();
        }

        private void Save_Click(object sender, EventArgs e)
        {
            // Copying runs on a background thread and Close follows at once, so the form is gone
            // before the copy ends, and the copy stops if the process exits.
            new Thread(() =>
                {
                    foreach (var @object in Objects)
                    {
                        string path = string.Empty;
                        try
                        {
                            path = @object.ToString();
                            // The attributes decide between a folder copy and a file copy; each
                            // item keeps its own name under SelectedPath.
                            FileAttributes attr = File.GetAttributes(path);
                            if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                            {
                                DirectoryCopy(path, Path.Combine(SelectedPath, Path.GetFileName(path)), true);
                            }
                            else
                            {
                                // Existing files are overwritten here, unlike in DirectoryCopy,
                                // which copies without overwrite and logs each clash.
                                File.Copy(path, Path.Combine(SelectedPath, Path.GetFileName(path)), true);
                            }
                        }
                        catch (ThreadAbortException)
                        {
                            // An abort is let through rather than logged as an error for one item.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is logged, and the loop moves on to the next
                            // object.
                            Log.WriteError($"object - {path} : error - {ex.ToString()}");
                        }
                    };
                }) {IsBackground = true}.Start();

            Close();
        }
        /// <summary>
        /// Copies recursively. A failing file is logged and skipped, while a failure to list or
        /// create a directory logs and skips that whole directory.
        /// </summary>
        private void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(sourceDirName);
                // Subfolders are listed before the destination is created, so a destination inside
                // the source is not in this list.
                DirectoryInfo[] dirs = dir.GetDirectories();
                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                }
                FileInfo[] files = dir.GetFiles();
                foreach (FileInfo file in files)
                {
                    string temppath = "";
                    try
                    {
                        temppath = Path.Combine(destDirName, file.Name);
                        file.CopyTo(temppath, false);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError($"object - {temppath} : error - {ex.ToString()}");
                    }
                }

                if (copySubDirs)
                {
                    foreach (DirectoryInfo subdir in dirs)
                    {
                        string temppath = Path.Combine(destDirName, subdir.Name);
                        DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError($"object - {sourceDirName} : error - {ex.ToString()}");
            }
        }

        protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}
        
		/// <summary>
		/// Puts the Save button in the header panel, wires it to Save_Click, and fixes the form
		/// size by setting equal minimum and maximum sizes.
		/// </summary>
		private void InitializeComponent()
		{
            this.Save = new EllipseButton();
            this.headerPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // headerPanel
            // 
            this.headerPanel.Controls.Add(this.Save);
            this.headerPanel.Size = new System.Drawing.Size(504, 40);
            // 
            // Save
            // 
            this.Save.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.Save.AutoEllipsis = true;
            this.Save.BackColor = System.Drawing.Color.White;
            this.Save.BorderRadius = 20;
            this.Save.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(112)))), ((int)(((byte)(51)))));
            this.Save.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.Save.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(253)))), ((int)(((byte)(236)))), ((int)(((byte)(217)))));
            this.Save.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.Save.Location = new System.Drawing.Point(380, 8);
            this.Save.Name = "Save";
            this.Save.OuterColor = System.Drawing.Color.FromArgb(((int)(((byte)(7)))), ((int)(((byte)(54)))), ((int)(((byte)(82)))));
            this.Save.Size = new System.Drawing.Size(90, 24);
            this.Save.TabIndex = 1;
            this.Save.TabStop = false;
            this.Save.Text = "Отправить";
            this.Save.UseVisualStyleBackColor = true;
            this.Save.Click += new System.EventHandler(this.Save_Click);
            // 
            // SendTo
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(504, 369);
            this.MaximumSize = new System.Drawing.Size(520, 575);
            this.MinimumSize = new System.Drawing.Size(520, 575);
            this.Name = "SettingsForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Tag = "TORVOVIADiskSettingsForm";
            this.TopMost = true;
            this.headerPanel.ResumeLayout(false);
            this.headerPanel.PerformLayout();
            this.ResumeLayout(false);

		}
	}
}
