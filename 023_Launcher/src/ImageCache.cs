using Lib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Launcher
{
    /// <summary>
    /// Класс для работы с кэшем изображений.
    /// </summary>
    internal class ImageCache
    {
        #region Константы:

        /// <summary>
        /// Имя папки для хранения содержимого кэша изображений.
        /// </summary>
        private const string _FOLDER_NAME_FOR_IMAGES = "ImgCache";

        /// <summary>
        /// Расширение файла изображения.
        /// </summary>
        private const string _EXTENSION = ".png";

        #endregion

        #region Поля:

        /// <summary>
        /// Словарь всех сохраненных файлов изображений из одной папки.
        /// </summary>
        private Dictionary<string, FileInfo> _dictionarySavedImages = new Dictionary<string, FileInfo>();

        /// <summary>
        /// Полный путь к папке ImgCache.
        /// </summary>
        private string _folderFullPathForImages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _FOLDER_NAME_FOR_IMAGES);

        #endregion

        #region Конструктор:

        internal ImageCache()
        {
            _BuildDictionarySavedImages();
        }

        #endregion

        #region Методы (internal):

        /// <summary>
        /// Удаление файлов изображений из папки ImgCache.
        /// </summary>
        /// <param name="maskBeginingOfImageID">
        /// Для выборочного удаления. Имя начала файла, без расширения.
        /// Если имя будет равно string.Empty или null, удаляется
        /// весь список с изображениями за весь период хранения.
        /// </param>
        /// <param name="daysToDelete">
        /// Файлы, которые хранились на диске большее кол-во дней,
        /// чем указано в этом параметре и удовлетворяют заданной маске
        /// в maskBeginingOfImageID, будут удалены.
        /// </param>
        internal void DeleteOldImages(string maskBeginingOfImageID, ushort daysToDelete)
        {
            // Subtracting from now gives the cutoff: with daysToDelete 7, files last written more
            // than 7 days before this call qualify; 0 makes every matching file older than this
            // moment eligible.
            DateTime dateAfterWhichToDelete = DateTime.Now.AddDays((double)-daysToDelete);

            Log.WriteDebug(string.Format("Удаление изображений из кэша старше {0}, по маске: {1}", dateAfterWhichToDelete,
                                                                                                   string.IsNullOrEmpty(maskBeginingOfImageID) ?
                                                                                                   "все файлы" : 
                                                                                                   maskBeginingOfImageID));

            // The loop iterates over this copy because removing keys from a Dictionary while
            // enumerating it throws InvalidOperationException.
            Dictionary<string, FileInfo> beforeChangesDictionary = new Dictionary<string, FileInfo>(_dictionarySavedImages);
            int numberFilesByMaskForDelete = 0;
            int numberFilesByMaskDeleted = 0;


            // Блокируем словарь _dictionarySavedImages, чтобы в нем не удаляли значение в _GetImagePathFromDictionary
            // при поступлении им запроса на новое изображние.
            lock (_dictionarySavedImages)
            {
                // The copy is taken before the lock, so entries added by SaveImageBytesToDisk in
                // the meantime are not examined in this pass.
                foreach (string imageID in beforeChangesDictionary.Keys)
                {
                    // Если ключ (файл) удовлетворяет заданной маске и файл старше заданного периода,
                    // удаляем файл и ключ.
                    if (_IsFilenameMatchMask(imageID, maskBeginingOfImageID) && _dictionarySavedImages[imageID].LastWriteTime < dateAfterWhichToDelete)
                    {
                        ++numberFilesByMaskForDelete;

                        try
                        {
                            // LastWriteTime comes from the FileInfo snapshot taken at build or
                            // save time, not from a fresh disk read.
                            Helpers.DeleteFile(_dictionarySavedImages[imageID].FullName);
                            ++numberFilesByMaskDeleted;
                        }
                        catch (Exception e)
                        {
                            Log.WriteError(string.Format("При удалении файла {0} возникло: {1}", imageID, e));
                        }


                        // The key is removed even when deletion failed, so a file that could not
                        // be deleted stays on disk but is no longer served until the next rebuild.
                        _dictionarySavedImages.Remove(imageID);
                    }
                }

                Log.WriteDebug(string.Format("Удалено изображений: {0}. Подходило по дате и маске: {1}", 
                                             numberFilesByMaskDeleted, 
                                             numberFilesByMaskForDelete));
            }
        }

        /// <summary>
        /// Возвращает полный путь к файлу изображения из хранилища.
        /// </summary>
        /// <param name="imageID">Имя изображения без расширения, уникальное для имен файлов.</param>
        /// <returns>Если файл найден, окончательный путь, иначе string.Empty.</returns>
        internal string GetImagePath(string imageID)
        {
            if (string.IsNullOrEmpty(imageID))
            {
                return string.Empty;
            }

            string imageFilePath = _GetImagePathFromDictionary(imageID);

            // The dictionary may point at a file deleted outside this class, so existence is
            // checked again before returning the path.
            if (File.Exists(imageFilePath))
            {
                return imageFilePath;
            }

            return string.Empty;
        }

        /// <summary>
        /// Возвращает массив байт с данными файла изображения из хранилища.
        /// </summary>
        /// <param name="imageID">Имя изображения без расширения, уникальное для имен файлов.</param>
        /// <returns>Если файл найден, массив байт, иначе null.</returns>
        internal byte[] GetImageBytes(string imageID)
        {
            string ImageFilePath = GetImagePath(imageID);

            // An empty path means not cached or missing on disk; a read failure is logged and also
            // yields null.
            if (!string.IsNullOrEmpty(ImageFilePath))
            {
                try
                {
                    return File.ReadAllBytes(ImageFilePath);
                }
                catch (Exception e)
                {
                    Log.WriteError(string.Format("Ошибка при чтении файла в массив байт: {0}", e));
                }
            }

            return null;
        }

        /// <summary>
        /// Сохраняет изображение с переданным именем в форматe PNG, на диск.
        /// </summary>
        /// <param name="imageBytes">Данные изображения для сохранения.</param>
        /// <param name="imageID">
        /// Имя файла для изображения, уникальное для имен файлов.
        /// Не должно содержать то же имя, что и хранилища настроек.
        /// </param>
        /// <returns>true при удачном сохранении файла, иначе false.</returns>
        internal bool SaveImageBytesToDisk(byte[] imageBytes, string imageID)
        {
            // A null or empty ID would produce a file name of just the extension, so it is
            // rejected.
            if (string.IsNullOrEmpty(imageID) || imageBytes == null)
            {
                Log.WriteError("Имя или данные для сохранения файла не заданы.");
                return false;
            }

            // The ID is used verbatim as a file name; separators or invalid path characters in it
            // end up in the catch below.
            string imageFilePath = _folderFullPathForImages + "\\" + imageID + _EXTENSION;

            try
            {
                // CreateDirectory does nothing if the folder already exists, so calling it on
                // every save is harmless.
                Directory.CreateDirectory(_folderFullPathForImages);
            }
            catch (Exception e)
            {
                Log.WriteError(string.Format("Не удалось создать папку {0} для хранения изображений: {1}", _FOLDER_NAME_FOR_IMAGES, e));
                return false;
            }

            // Блокируем словарь _dictionarySavedImages, чтобы в нем изменение было атомарным в этом участке.
            try
            {
                using (MemoryStream memoryStream = new MemoryStream(imageBytes))
                {
                    // Decoding and re-encoding means any GDI+-readable format is stored as PNG;
                    // bytes that are not an image throw and nothing is written or recorded.
                    using (Image imagefromstream = Image.FromStream(memoryStream))
                    {
                        imagefromstream.Save(imageFilePath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }

                // The dictionary entry is written only after the file saved successfully, so
                // lookups never see a key for a file that failed to save.
                lock (_dictionarySavedImages)
                {
                    _dictionarySavedImages[imageID] = new FileInfo(imageFilePath);
                }

                return true;
            }
            catch (Exception e)
            {
                Log.WriteError(string.Format("Файл {0} не сохранен на диск: {1}", imageFilePath, e));
                return false;
            }
        }

        #endregion

        #region Методы (private):

        /// <summary>
        /// Записывает все имена файлов, их полные пути и информацию об их создании в словарь.
        /// Имеющиеся записи будут перезаписаны для тех же ключей.
        /// </summary>
        private void _BuildDictionarySavedImages()
        {
            if (!Directory.Exists(_folderFullPathForImages))
            {
                return;
            }

            try
            {
                DirectoryInfo directoryInfoForFolder = new DirectoryInfo(_folderFullPathForImages);
                
                // Only files with the cache extension are indexed; the key is the file name
                // without extension, matching the IDs used by the other methods.
                foreach (FileInfo fileInfo in directoryInfoForFolder.GetFiles("*" + _EXTENSION))
                {
                    _dictionarySavedImages[Path.GetFileNameWithoutExtension(fileInfo.FullName)] = fileInfo;
                }

                Log.WriteDebug(string.Format("Хранится изображений: {0} ", _dictionarySavedImages.Count));
            }
            catch (Exception e)
            {
                Log.WriteError(string.Format("Ошибка при обращении к изображениям: {0}", e));
            }
        }

        /// <summary>
        /// Возвращает полный путь к файлу изображения указанного в ключе.
        /// </summary>
        /// <param name="imageID">Имя изображения (файла без расширения). Уникальное для имен файлов, ключ.</param>
        /// <returns>Если запись найдена, заполненный полный путь, иначе  string.Empty.</returns>
        private string _GetImagePathFromDictionary(string imageID)
        {
            FileInfo fileInfo;

            lock (_dictionarySavedImages)
            {
                if (!_dictionarySavedImages.TryGetValue(imageID, out fileInfo))
                {
                    return string.Empty;
                }
                return fileInfo.FullName;
            }
        }

        /// <summary>
        /// Проверка на совпадение начала строки с маской.
        /// </summary>
        /// <param name="fileName">Имя файла, начачало которого будет сравниваться.</param>
        /// <param name="mask">Маска, по которой будет сравниваться.</param>
        /// <returns>true если маска соответствует имени файла, иначе false.</returns>
        private bool _IsFilenameMatchMask(string fileName, string mask)
        {
            // An empty or null mask matches everything; StartsWith uses the current culture and is
            // case-sensitive.
            return string.IsNullOrEmpty(mask) || fileName.StartsWith(mask);
        }

        #endregion
    }
}
