/*
 * Builds screenshot file names and writes screenshots that arrive as base64 data URLs to disk.
 * GetFileName stamps names to the minute and adds a lock-guarded per-minute counter so that names
 * within one minute differ. The image format comes from the MIME type in the data URL and falls
 * back to PNG. _SaveScreenShot decodes the payload, loads it as an image and writes it into the
 * target folder, optionally putting it on the clipboard too; any failure becomes a logged null
 * result.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using NormeVio.Common;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic {
    public class ScreenshotHelper {
        //Имя файла строится с точностью до минуты, поэтому несколько скриншотов, сохраненных в одну минуту, получили бы одинаковые имена.
        //Чтобы этого исключить используем счетчик с блокировкой, который сбрасывается на каждую минуту.
        private static object LockObject = new object();
        /// <summary>
        /// Shared by all callers, and only read or written inside the lock in GetFileName.
        /// </summary>
        private static string LastTimeStamp = string.Empty;
        private static int Counter = 0;

        private static string TimeStampAsString() {
            return DateTime.Now.ToString("dd.MM.yyyy HH-mm");
        }

        public static string GetFileName(ImageFormat imageFormat) {
            string nowDate;
            string result;
            lock (LockObject) {
                nowDate = TimeStampAsString();
                // The compare and the counter update happen under one lock, so two threads calling
                // in the same minute can't both get the same counter value.
                if (LastTimeStamp == nowDate) {
                    Counter++;
                } else {
                    LastTimeStamp = nowDate;
                    Counter = 0;
                }

                // Worked example for PNG: the first name in a minute ends in the timestamp and
                // ".png", the second in " (1).png" and the third in " (2).png"; the extension is
                // the lower-cased ImageFormat name, so JPEG gives ".jpeg".
                result = string.Format("Скриншот {0}{1}.{2}", nowDate, Counter == 0 ? string.Empty : string.Format(" ({0})", Counter), imageFormat.ToString().ToLower());
            }
            return result;
        }

        public static string GetFileName(string base64Img) {
            var imgFormat = GetImageFormat(base64Img);
            return GetFileName(imgFormat);
        }

        public static string GetTempFileName(string base64Img) {
            var imgFormat = GetImageFormat(base64Img);
            // Unlike GetFileName, this name has no timestamp or counter, so every call with the
            // same format returns the same name, and the format name keeps its original case.
            return string.Format("TORVOVIA.Disk Скриншот.{0}", imgFormat.ToString());
        }

        private static string _SaveScreenShot(string absPathOfScreenshotsFolder, string fileName, string base64Img, bool isNeedСopyToClipboard) {
            try {
                byte[] binaryImage = GetBitmapBytes(base64Img);
                var imgFormat = GetImageFormat(base64Img);
                // The folder path is canonicalized first; File.Create below replaces any existing
                // file at this path.
                string resultPath = Path.Combine(FileHelper.GetCanonicalPathFromPathString(absPathOfScreenshotsFolder), fileName);

                using (MemoryStream memStream = new MemoryStream(binaryImage)) {
                    // Decoding through Image.FromStream and calling Save re-encodes the image in
                    // the format named by the data URL rather than copying the decoded bytes
                    // unchanged.
                    using (Image img = Image.FromStream(memStream)) {
                        // Through a FileStream, which MONO_IOMAP maps; libgdiplus would keep the
                        // path's '\' in the file name.
                        using (FileStream file = File.Create(resultPath))
                            img.Save(file, imgFormat);
                        if (isNeedСopyToClipboard) {
                            Clipboard.SetImage(img);
                        }
                    }
                }
                return resultPath;
            } catch (Exception e) {
                LogWriter.Instance.Write(e);
                return null;
            }
        }

        public static string SaveScreenShotToClipboard(string absPathOfScreenshotsFolder, string fileName, string base64Img) {
            return _SaveScreenShot(absPathOfScreenshotsFolder, fileName, base64Img, true);
        }

        public static string SaveScreenShot(string absPathOfScreenshotsFolder, string fileName, string base64Img) {
            return _SaveScreenShot(absPathOfScreenshotsFolder, fileName, base64Img, false);
        }

        private static byte[] GetBitmapBytes(string base64Img) {
            // Expects a data URL such as "data:image/jpeg;base64,<payload>"; everything after the
            // first "base64," is decoded.
            int indexOfFirstCharOfBase64 = base64Img.IndexOf("base64,") + "base64,".Length;
            string normalBase64 = base64Img.Substring(indexOfFirstCharOfBase64);
            return Convert.FromBase64String(normalBase64);//преобразует Base64 в массив байт
        }

        public static ImageFormat GetImageFormat(string base64Img) {
            int indexOfFirstCharOfBase64 = base64Img.IndexOf("data:") + "data:".Length;
            // The MIME type is the text between "data:" and the next ';', which is "image/jpeg" in
            // the example above.
            int indexOflastChar = base64Img.IndexOf(';', indexOfFirstCharOfBase64);

            string strOfImageFormat = base64Img.Substring(indexOfFirstCharOfBase64, indexOflastChar - indexOfFirstCharOfBase64);
            return ExtractImageFormatFromString(strOfImageFormat);
        }

        private static ImageFormat ExtractImageFormatFromString(string imageFormatAsString) {
            ImageFormat defaultImageFormat = ImageFormat.Png;
            string[] formats = imageFormatAsString.Split('/');



            // Only a two-part type is examined and matching is case-sensitive, so "image/gif"
            // gives Gif, while "image/GIF", "image/bmp" or a type without '/' all fall back to
            // PNG.
            if (formats.Length == 2) {
                string extentionOfimageFormat = formats[1];
                switch (extentionOfimageFormat) {
                    case "png": {
                            return ImageFormat.Png;
                        }
                    case "jpg": {
                            return ImageFormat.Jpeg;
                        }
                    case "jpeg": {
                            return ImageFormat.Jpeg;
                        }
                    case "tiff": {
                            return ImageFormat.Tiff;
                        }
                    case "gif": {
                            return ImageFormat.Gif;
                        }
                    default: {
                            return defaultImageFormat;
                        }
                }
            }
            return defaultImageFormat;
        }
    }
}
