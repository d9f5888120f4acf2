using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace NormeVio.DomainModel.Models
{
    /// <summary>
    /// Список фильтров, упрощающих проверку пути к файлу.
    /// </summary>
    public class FilesListFilter : List<string>
	{
		public string _syncPath { get; set; }

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="syncPath">Путь до связанной папки</param>
		/// <param name="absPathsOfFiles">Коллекция путей к файлам и папкам, которые необходимо пропустить при синхронизации.</param>
		public FilesListFilter(string syncPath, params string[] absPathsOfFiles)
		{
			_syncPath = syncPath;
			RepairPathsForRegex(absPathsOfFiles);
		}

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="items">Коллекция с путями и id объектов.</param>
		/// <param name="syncPath">Путь до связанной папки</param>
		public FilesListFilter(string syncPath, List<FileListItem> items)
		{
			_syncPath = syncPath;
			RepairPathsForRegex(items.ConvertAll(c => { return c.Path; }).ToArray());
		}

		/// <summary>
		/// Список метасимволов.
		/// </summary>
		/// <returns>Список метасимволов.</returns>
		private static string[] GetMetacharacters()
		{
			// Only these characters are escaped. '.', '*', '?' and '|' keep their regex meaning,
			// so "a.txt" also matches "aXtxt".
			return new string[] { "{", "}", "[", "]", "(", ")", "^", "$", "+" };
		}

		/// <summary>
		/// Преобразим путь в строке, для правильной работы с классом Regex.
		/// </summary>
		/// <param name="path">Путь.</param>
		/// <returns>Отредактированный путь.</returns>
		public static string ConvertPathForRegex(string path)
		{
			StringBuilder strBuilder = new StringBuilder(path);
			// Backslashes must be doubled before metacharacters are escaped. Otherwise the
			// backslashes added for metacharacters would be doubled as well. Example: C:\a(1)
			// becomes C:\\a\(1\).
			strBuilder = strBuilder.Replace(@"\", @"\\");
			foreach (string metacharacter in GetMetacharacters())
			{
				strBuilder = strBuilder.Replace(metacharacter, @"\" + metacharacter);
			}
			return strBuilder.ToString();
		}

		/// <summary>
		/// Получить путь закодированный в регулярное выражение.
		/// </summary>
		/// <param name="regex">Регулярное выражение.</param>
		/// <returns>Путь.</returns>
		public static string GetPathFromRegex(string regex)
		{
			StringBuilder strBuilder = new StringBuilder(regex);
			foreach (string metacharacter in GetMetacharacters())
			{
				// Undoes ConvertPathForRegex in reverse order: metacharacters are unescaped first,
				// then doubled backslashes are halved. Example: C:\\a\(1\) becomes C:\a(1).
				strBuilder = strBuilder.Replace(@"\" + metacharacter, metacharacter);
			}

			strBuilder = strBuilder.Replace(@"\\", @"\");
			return strBuilder.ToString();
		}

		/// <summary>
		/// Преобразуем массив путей к файлам в список с корректными для regex путями.
		/// </summary>
		/// <param name="skippedPathOfFiles">Массив путей к файлам и папкам, которые необходимо пропустить 
		/// при синхронизации.</param>
		private void RepairPathsForRegex(string[] skippedPathOfFiles)
		{
			// A null or empty array adds no filters.
			if (skippedPathOfFiles != null && skippedPathOfFiles.Length > 0)
			{for (int i = 0; i < skippedPathOfFiles.Length; i++)
				{
					Add(ConvertPathForRegex(skippedPathOfFiles[i]));
				}
			}
		}

		/// <summary>
		/// Проверяет удовлетворяет ли элемент из списка условию фильтрации.
		/// </summary>
		/// <param name="path">Путь для проверки.</param>
		public bool IsMatch(string path)
		{
			foreach (string item in this)
			{
				// The match is unanchored and case-insensitive, so a folder's pattern also matches
				// every path below it. An empty list matches nothing.
				if (Regex.IsMatch(path, item, RegexOptions.IgnoreCase | RegexOptions.Compiled))
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Белый список фильтров файлов и папок, обязательных к загрузке с облака в связанную папку.
	/// </summary>
	public class WhiteList : FilesListFilter
	{
		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="syncPath">Путь до папки локальном диске.</param>
		/// <param name="skippedPathsOfFiles">Массив путей, которые необходимо пропустить при синхронизации.</param>
		public WhiteList(string syncPath, params string[] skippedPathsOfFiles)
			: base(syncPath, skippedPathsOfFiles)
		{
			// The defaults are already escaped by GetDefaultList. AddRange adds them as they are,
			// so they are not escaped twice.
			AddRange(GetDefaultList(syncPath));
		}

		/// <summary>
		/// Список папок, обязательных к загрузке с облака в связанную папку.
		/// </summary>
		/// <param name="syncPath">Путь до связанной папки.</param>
		/// <returns>Список папок.</returns>
		public List<string> GetDefaultAllowedFolders(string syncPath)
		{
			string linkedFolderFilter = NormeVio.Common.FileHelper.GetCanonicalPathFromPathString(syncPath);
			return new List<string>()
			{
				linkedFolderFilter,
			};
		}

		/// <summary>
		/// Получить список фильтров по умолчанию.
		/// </summary>
		/// <param name="syncPath">Пусть до папки связанной с Диском.</param>
		/// <returns>Список фильтров.</returns>
		public List<string> GetDefaultList(string syncPath)
		{
			List<string> folders = GetDefaultAllowedFolders(syncPath).ConvertAll(c => c = ConvertPathForRegex(c));

			return new List<string>(folders);
		}
	}

	/// <summary>
	/// Список фильтров файлов и папок, которые не нужно загружать с облака в связанную папку.
	/// </summary>
	public class BlackList : FilesListFilter
	{
		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="syncPath">Путь до папки локальном диске.</param>
		/// <param name="skippedPathsOfFiles">Массив путей, которые необходимо пропустить при синхронизации.</param>
		public BlackList(string syncPath, params string[] skippedPathsOfFiles)
			: base(syncPath, skippedPathsOfFiles)
		{
			AddRange(GetDefaultList(syncPath));
		}

		/// <summary>
		/// Список папок игнорируемых при синхронизации.
		/// </summary>
		/// <param name="syncPath">Путь до папки синхронизации.</param>
		/// <returns>Список путей папок.</returns>
		public List<string> GetDefaultSkippedFolders(string syncPath)
		{
			// The trailing backslash limits the match to the contents of .TORVOVIADisk. Without
			// it, siblings such as .TORVOVIADiskOld would match too.
			string torvoviaDiskFolderFilter =
				NormeVio.Common.FileHelper.GetCanonicalPathFromPathString(syncPath) +
				".TORVOVIADisk" +
				'\\';

			return new List<string>()
			{
				torvoviaDiskFolderFilter,
            };
		}

		/// <summary>
		/// Получить список фильтров по умолчанию.
		/// </summary>
		/// <param name="syncPath">Путь до папки связанной с Диском.</param>
		/// <returns>Список фильтров.</returns>
		public List<string> GetDefaultList(string syncPath)
		{
			List<string> folders = GetDefaultSkippedFolders(syncPath).ConvertAll(c => c = ConvertPathForRegex(c));

			// These are raw patterns and are never passed through ConvertPathForRegex. For
			// example, \\\~\$[\w]* matches "\~$report" in an Office lock file path.
			List<string> list = new List<string>()
			{
				@"\\\~\$[\w]*", // file is being edited
                @"\\\~[\w]*.tmp", // file is being edited
                @"\\desktop.ini", // ini file aren't works with st
                @"\\\.~lock.*" // .~lock file that is being opened in libreoffice
            };
			// Order does not matter, because IsMatch returns on the first pattern that matches.
			list.AddRange(folders);
			return list;
		}
	}
}
