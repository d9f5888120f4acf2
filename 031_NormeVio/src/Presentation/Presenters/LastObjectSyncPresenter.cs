/*
 * Drives a popup that lists a user's most recently synchronized files. Run reads an event from its
 * parameters (entering or leaving the panel or the account, or close) and then shows, keeps or
 * closes the view. While the form is shown, a shared two-second timer calls RefreshView, which
 * reads the user's sync status and summary from the global context, builds a JSON list through
 * PrepareDataForShow and picks a progress, empty, list or closed state. Each entry's icon is a
 * base64 PNG: taken from CacheHelper, made as a 32x32 centered crop for image files, or taken from
 * the file's associated icon. The user id, new-user flag, last event and timer are static, so
 * every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Json;
using NormeVio.Common;
using NormeVio.DomainModel;
using NormeVio.DomainModel.Models;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using NormeVio.Common.Views;
using NormeVio.Presentation.Common;
using System.Timers;
using DormeTro;

namespace NormeVio.Presentation.Presenters
{
    public class LastObjectSyncPresenter : BasePresenter<ILastObjectSync, String, List<Object>>
    {
        /// <summary>
        /// Passed straight to Timer.Interval: a 2 second refresh.
        /// </summary>
        public const int TIMER_INTERVAL_IN_MILSEC = 2000;
        /// <summary>
        /// Lifetime given to CacheHelper.AddValue for each icon, which is 4 seconds or two timer
        /// intervals. An icon is added again on every refresh that lists its file.
        /// </summary>
        public const int CACHE_LIFETIME_IN_MILSEC = 4 * 1000;
        /// <summary>
        /// Values arrive in _params[1]; Run compares each one with the previous event stored in
        /// prevEventType.
        /// </summary>
        public enum EventType { enterLast = 1, leaveLast = 2, enterAccount = 3, leaveAccount = 4, close = 5 };
        /// <summary>
        /// Static, so all instances share the current user; _isNewUser makes Run refresh at once
        /// instead of waiting for the first tick.
        /// </summary>
        private static String _userId = null;
        private static bool _isNewUser = false;
        /// <summary>
        /// Lower-case extensions that get a per-file thumbnail and a cache key per path; other
        /// files use the associated icon, cached under a key per extension.
        /// </summary>
        private List<string> imageExt = new List<string>() { ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".png", ".gif" };
        /// <summary>
        /// Only the keys are used: icons of these extensions are never cached, because the key is
        /// per extension and one file's icon would then be shown for every file of that type.
        /// </summary>
        private Dictionary<string, bool> UnSaveExtImg = new Dictionary<string, bool>() { { ".exe", false }, { ".ico", false } };
        public static int prevEventType = 0;
        /// <summary>
        /// Shared by all instances and created once; it ticks only between FormShow and FormHide.
        /// </summary>
        private static System.Timers.Timer timer = null;


        /// <summary>
        /// Only the first instance creates the timer and subscribes its own view's FormShow and
        /// FormHide; later instances reuse the static timer without hooking their views.
        /// </summary>
        public LastObjectSyncPresenter(IApplicationController controller, ILastObjectSync view) :
            base(controller, view)
        {
            if(timer == null)
            {
                View.FormHide += View_FormHide;
                View.FormShow += View_FormShow;

                timer = new System.Timers.Timer();
                timer.Elapsed += new ElapsedEventHandler(OnTimerElapsed);
                timer.Interval = TIMER_INTERVAL_IN_MILSEC;
            }

        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so RefreshView and the View
        /// calls it makes run off the thread that called Run.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Логика, которая должна выполняться при срабатывании таймера.
            RefreshView();
        }

        /// <summary>
        /// _params[0] is a bool that forces the popup to show, _params[1] is the EventType and
        /// _params[2] is an int passed to RefreshPositionOfForm. An empty userId closes the view
        /// but does not return, so the event is still processed and recorded.
        /// </summary>
        public override void Run(string userId, List<object> _params)
        {
            EventType eventType = (EventType)_params[1];
            if (String.IsNullOrEmpty(userId))
            {
                View.Close();
            }

            // close ends at once and, unlike other events, leaves prevEventType unchanged.
            if (eventType == EventType.close)
            {
                View.FastClose();
                return;
            }

            // The popup shows when forced, or when the pointer leaves the panel right after
            // entering the account (prev 3, enterAccount, then 2, leaveLast).
            if ((bool)_params[0] || (prevEventType == (int)EventType.enterAccount && eventType == EventType.leaveLast))
            {
                View.RefreshPositionOfForm((int)_params[2]);
                View.Show();
                if (!String.IsNullOrEmpty(userId))
                {
                    // The flag stays set if an earlier Run set it and no refresh has used it yet.
                    // Example: with _userId "a", a Run with "b" sets it, so the progress view
                    // appears and a refresh runs now.
                    _isNewUser = (_userId != userId) || _isNewUser;
                    _userId = userId;
                    if (_isNewUser)
                    {
                        View.ShowProgressView(_userId, true);
                        RefreshView();
                    }
                }
            }
            else
            {

                // Leaving the account right after entering the panel returns early. This keeps the
                // popup open and leaves prevEventType at enterLast for the next comparison.
                if ((prevEventType == (int)EventType.enterLast && eventType == EventType.leaveAccount) ||
                    (prevEventType == (int)EventType.enterAccount && eventType == EventType.leaveLast))
                {
                    return;
                }
                // Any other event that does not show the popup closes it and drops a pending
                // new-user refresh.
                _isNewUser = false;
                View.Close();
            }
            // Recorded only for events that reach this point; the early returns above skip it.
            prevEventType = (int)eventType;
            View.SetEventType(prevEventType);
        }


        /// <summary>
        /// Renders the icon onto a premultiplied 32-bit bitmap (libgdiplus has no 64-bit one) so
        /// its alpha survives the PNG encoding.
        /// </summary>
        private static Image ProcessGetImage(Icon icon)
        {

            Bitmap bitmap = new Bitmap(icon.Width, icon.Height, PixelFormat.Format32bppPArgb);
            using (Graphics gr = Graphics.FromImage(bitmap))
            {
                gr.DrawIcon(icon, new Rectangle(0, 0, icon.Width, icon.Height));
            }
            Image image = bitmap.GetThumbnailImage(icon.Width, icon.Height, null, IntPtr.Zero);
            return image;
        }

        /// <summary>
        /// Reads status, summary and account for _userId, then picks one view state in this order.
        /// An error with no progress and no listed objects shows the progress view with false. In
        /// progress or logging in at 100% with nothing listed or pending shows the empty view. Any
        /// displayed files show the list. A remaining error shows the progress view. Anything else
        /// closes the popup and clears _userId, so the next Run treats even the same user as new.
        /// </summary>
        private void RefreshView()
        {
            SyncStatus? syncStatus = TORVOVIAPluginGlobalContext.Instance.GetRealSyncStatus(_userId);
            SyncSummaryInfo syncSummaryInfo = TORVOVIAPluginGlobalContext.Instance.GetSyncSummaryInfo(_userId);
            TORVOVIADiskAccountInfo accountInfo = TORVOVIAPluginGlobalContext.Instance.GetAccountByTORVOVIADiskAccoutID(_userId);
            string countOfObjectsAsString = String.Empty;
            int percentOfSyncCompletion = 0;
            // A missing account gives an empty base path instead of failing here.
            string path = accountInfo?.SyncPath ?? String.Empty;
            string result = null;
            int countOfDisplayedItems = 0;

            if (syncSummaryInfo != null)
            {
                result = PrepareDataForShow(syncSummaryInfo, ref countOfObjectsAsString, ref percentOfSyncCompletion, path, out countOfDisplayedItems);
            }

            // Cleared before choosing a state, so whichever refresh runs first, timer tick or Run,
            // uses up the new-user flag.
            _isNewUser = false;
            if (syncStatus == SyncStatus.Error && (syncSummaryInfo == null || (syncSummaryInfo.PercentOfSyncCompletion == 0 && syncSummaryInfo.LastSynchronizedObjects.Count == 0)))
            {
                View.ShowProgressView(_userId, false);
            }
            else
            if (syncSummaryInfo != null && (syncStatus == SyncStatus.InProgress || syncStatus == SyncStatus.InLoginProcess)
                && syncSummaryInfo.LastSynchronizedObjects.Count == 0
                && syncSummaryInfo.PercentOfSyncCompletion == 100
                && syncSummaryInfo.CountOfVisibleUnsynchronizedNodes == 0)
            {
                ShowEmptyView();
            }
            else
            if(syncSummaryInfo != null && countOfDisplayedItems != 0)
            {
                View.ShowViewWithLastSynchronizedObjects(_userId, result, percentOfSyncCompletion, countOfObjectsAsString);
            }
            else
            if (syncStatus != null && syncStatus == SyncStatus.Error)
            {
                View.ShowProgressView(_userId, false);
            }
            else
            {
                View.FastClose();
                _userId = "";
            }
        }

        private void ShowEmptyView()
        {
            View.ShowEmptyView(_userId, "У вас пока нет файлов", "Добавьте файлы в облачное хранилище BELTANOR.Диск");
        }

        /// <summary>
        /// Walks LastSynchronizedObjects from the last index down to 0, keeping the original index
        /// as "id", and lists only files that still exist at their absolute path under the sync
        /// folder. A failure on one entry is logged and that entry is skipped. The count and
        /// percent refs are written only when the list is non-empty, so otherwise they keep the
        /// caller's "" and 0; countOfDisplayedItems is the number of entries actually written.
        /// </summary>
        private String PrepareDataForShow(SyncSummaryInfo syncSummaryInfo, ref string countOfObjectsAsString, ref int percentOfSyncCompletion, string path, out int countOfDisplayedItems)
        {
            JsonArray jsonContainer = new JsonArray();

            if (syncSummaryInfo != null && syncSummaryInfo.LastSynchronizedObjects.Count > 0)
            {
                for (int i = syncSummaryInfo.LastSynchronizedObjects.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        LastSyncObject lastSyncItem = syncSummaryInfo.LastSynchronizedObjects[i];
                        string absolutePath = lastSyncItem.RelativePath.GetAbsolutePath(path);
                        if (System.IO.LongPath.File.Exists(absolutePath))
                        {
                            JsonObject jsonObject = new JsonObject();
                            jsonObject.Add("id", i);
                            jsonObject.Add("name", lastSyncItem.Name);
                            jsonObject.Add("data", lastSyncItem.SynchonizationDate.ToLocalTime().ToString(@"dd MMM yyyy, HH:mm"));
                            jsonObject.Add("path", absolutePath);

                            // Only Error and SharedError are passed on as their numeric status;
                            // every other status becomes 0.
                            int statusSyncObject = (lastSyncItem.SyncStatus == LSRNodeSyncStatus.SharedError || lastSyncItem.SyncStatus == LSRNodeSyncStatus.Error) ? (int)lastSyncItem.SyncStatus : 0;
                            jsonObject.Add("statusSyncObject", statusSyncObject);

                            // Lower-cased so that it matches imageExt and UnSaveExtImg, which are
                            // written in lower case.
                            string ext = Path.GetExtension(lastSyncItem.Name).ToLower();
                            string cachedImage = GetCachedImage(absolutePath, ext);
                            // A cache miss on an image type tries a cropped thumbnail; "ext":"png"
                            // is added only for a freshly made thumbnail, not for one taken from
                            // the cache.
                            if (String.IsNullOrEmpty(cachedImage) && imageExt.IndexOf(ext) != -1)
                            {
                                cachedImage = ExtractThumbnail(absolutePath, lastSyncItem);
                                if (!String.IsNullOrEmpty(cachedImage))
                                {
                                    jsonObject.Add("ext", "png");
                                }
                            }

                            // Non-image files, and images whose thumbnail came back null or ""
                            // (failed decode or empty file), fall back to the associated icon; an
                            // exception there skips the entry through the catch.
                            if (String.IsNullOrEmpty(cachedImage))
                            {
                                cachedImage = ExtractSystemIcon(absolutePath, lastSyncItem, jsonObject);
                            }

                            if (!String.IsNullOrEmpty(cachedImage))
                            {
                                jsonObject.Add("icon", cachedImage);
                                // The icon is added again even when it came from the cache; exe
                                // and ico icons are never stored.
                                if (!UnSaveExtImg.ContainsKey(ext))
                                {
                                    AddCachedImage(absolutePath, ext, cachedImage);
                                }
                            }

                            jsonContainer.Add(jsonObject);
                        }

                    }
                    catch (Exception e)
                    {
                        LogWriter.Instance.Write(e);
                    }
                }

                CacheHelper.ClearExpiredItems();

                countOfObjectsAsString = syncSummaryInfo.CountOfVisibleUnsynchronizedNodes.ToString();
                percentOfSyncCompletion = syncSummaryInfo.PercentOfSyncCompletion;
            }

            countOfDisplayedItems = jsonContainer.Count;

            JsonWriter writer = new JsonWriter();
            jsonContainer.Write(writer);
            return writer.ToString();
        }

        private void AddCachedImage(string absolutePath, string extension, string imageAsBase64String)
        {
            string key = GetKeyForCache(absolutePath, extension);
            CacheHelper.AddValue(GetKeyForCache(absolutePath, extension), imageAsBase64String, true, CACHE_LIFETIME_IN_MILSEC, true);
        }

        /// <summary>
        /// Returns null on a miss, or when the cached value is not a string.
        /// </summary>
        private String GetCachedImage(string absolutePath, string extension)
        {
            string keyForCache = GetKeyForCache(absolutePath, extension);


            object obj = CacheHelper.GetCacheItemByKey(keyForCache);
            if (obj != null && obj is String)
            {
                return obj as String;
            }
            return null;
        }

        /// <summary>
        /// Image files get one key per path, other files one key per extension. Example:
        /// "C:\s\a.png" with ".png" gives "thumbs_C:\s\a.png", while every ".docx" file shares
        /// "thumbs_.docx".
        /// </summary>
        private string GetKeyForCache(string absPath, string extension)
        {
            if (imageExt.IndexOf(extension) == -1)
            {
                return "thumbs_" + extension;
            }
            return "thumbs_" + absPath;
        }

        /// <summary>
        /// Scales the selection, given in source pixels, into a new 32x32 bitmap with high-quality
        /// bicubic filtering; TileFlipXY mirrors edge pixels while sampling so that the border does
        /// not blend with transparent black.
        /// </summary>
        private Image Crop(Image image, Rectangle selection)
        {
            int size = 32;
            Rectangle r = new Rectangle(0, 0, size, size);
            var destImage = new Bitmap(size, size);

            using (var wrapMode = new ImageAttributes())
            {
                wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                var gr = Graphics.FromImage(destImage);

                gr.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                gr.DrawImage(image, r, selection.X, selection.Y, selection.Width, selection.Height, GraphicsUnit.Pixel, wrapMode);
            }

            return destImage;


        }


        /// <summary>
        /// Scales so that the larger side becomes 32 and keeps the aspect ratio. Example: 64x40
        /// gives factor 0.5 and 32x20, and the int casts truncate.
        /// </summary>
        private static Size GetThumbnailSize(Image original)
        {
            // Maximum size of any dimension.
            int maxPixels = 32;

            // Width and height.
            int originalWidth = original.Width;
            int originalHeight = original.Height;

            // Compute best factor to scale entire image based on larger dimension.
            double factor = originalWidth > originalHeight ? (double)maxPixels / originalWidth : (double)maxPixels / originalHeight;

            // Return thumbnail size.
            return new Size((int)(originalWidth * factor), (int)(originalHeight * factor));
        }

        /// <summary>
        /// Empty files are skipped and return "". Otherwise the image is cut to its centered
        /// square, scaled to 32x32 and returned as base64 PNG. Example for 100x60: size 60, half
        /// 30, section (20, 0, 60, 60).
        /// </summary>
        private string ExtractThumbnail(string path, LastSyncObject lastSyncItem)
        {
            string base64String = String.Empty;
            try
            {
                if (System.IO.LongPath.FileSystemInfo.GetFileInfo(path).Length > 0)
                { 
                    using (Image image = Image.FromFile(path))
                    {
                        System.Drawing.Image thumb = image.GetThumbnailImage(image.Width, image.Height, null, IntPtr.Zero);
                        thumb.Dispose();
                        // Images no larger than 32 on both sides are drawn whole, so a 20x10 image
                        // is stretched to 32x32.
                        if (image.Width > 32 || image.Height > 32)
                        {
                            int size = (image.Width > image.Height) ? image.Height : image.Width;
                            int halfSize = size / 2;
                            Rectangle section = new Rectangle((image.Width / 2) - halfSize, (image.Height / 2) - halfSize, size, size);
                            thumb = Crop(image, section);
                        }
                        else
                        {
                            Rectangle section = new Rectangle( 0, 0, image.Width, image.Height);
                            thumb = Crop(image, section);
                        }
                        using (var m = new MemoryStream())
                        {
                            thumb.Save(m, ImageFormat.Png);
                            thumb.Dispose();
                            base64String = Convert.ToBase64String(m.ToArray());
                        }
                    }

                }
            }
            catch (OutOfMemoryException)
            {
                // Image.FromFile raises OutOfMemoryException for files GDI+ cannot decode;
                // returning null sends the caller to the associated icon.
                base64String = null;
            }

            return base64String;
        }

        /// <summary>
        /// Renders the file's associated icon through ProcessGetImage and returns it as base64 PNG;
        /// exceptions are not caught here and reach the per-entry catch in PrepareDataForShow.
        /// </summary>
        private String ExtractSystemIcon(string path, LastSyncObject lastSyncItem, JsonObject jsonObject)
        {
            string base64String = String.Empty;
            using (Icon icon = Icon.ExtractAssociatedIcon(path))
            {
                using (Image img = ProcessGetImage(icon))
                {
                    using (var m = new MemoryStream())
                    {
                        img.Save(m, ImageFormat.Png);
                        base64String = Convert.ToBase64String(m.ToArray());
                    }
                }
            }
            return base64String;
        }

        /// <summary>
        /// The timer runs only while the form is shown, and the first tick comes one interval after
        /// FormShow.
        /// </summary>
        private void View_FormShow()
        {
            timer.Start();
        }

        private void View_FormHide()
        {

            timer.Stop();
        }

    }
}
