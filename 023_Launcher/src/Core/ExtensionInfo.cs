/*
 * Describes an extension by name, four-part version and run-time options. ExtensionMetaInfo holds
 * three enum options that can be built from strings read from a JSON file. An option that is
 * missing or can't be parsed falls back to a default and is logged. ExtensionCoreInfo wraps a name
 * and a System.Version, formats itself as "name-major.minor.api.revision" and can parse that form
 * back. ExtensionInfo adds the options and a size, and CloneNewApi copies an entry with a
 * different third version part.
 */
using System;
using System.Text;
using Lib;
using Json;
using System.IO;

namespace Launcher.Core
{
	[Serializable]
	public struct ExtensionMetaInfo : ICloneable
	{
		public readonly ExtensionExecuteMode Mode;
		public readonly ExtensionThreadingMode ThreadingMode;
		public readonly ExtensionMandatoryType MandatoryType;

		public ExtensionMetaInfo(ExtensionThreadingMode threadingMode, ExtensionExecuteMode mode, ExtensionMandatoryType mandatoryType)
		{
			Mode = mode;
			ThreadingMode = threadingMode;
			MandatoryType = mandatoryType;
		}

		/// <summary>
		/// All three parameters are strings, so swapped arguments still compile. ParseFrom passes
		/// threading mode first, then mode, then mandatory type, which differs from the field
		/// order.
		/// </summary>
		public ExtensionMetaInfo(string threadingModeString, string modeString, string mandatoryTypeString)
		{
			Mode			= Parse<ExtensionExecuteMode>   (modeString, defaultValue: ExtensionExecuteMode.SingleInstanceModule);
			ThreadingMode	= Parse<ExtensionThreadingMode>	(threadingModeString, defaultValue: ExtensionThreadingMode.MultiThread);
			MandatoryType	= Parse<ExtensionMandatoryType> (mandatoryTypeString, defaultValue: ExtensionMandatoryType.Optional);
		}
		/// <summary>
		/// Null or empty input logs a warning and returns defaultValue. A non-empty string that
		/// Enum.Parse rejects with ArgumentException logs an error and also returns defaultValue.
		/// Enum.Parse is case-sensitive here and also accepts numeric strings.
		/// </summary>
		private static T Parse<T>(string optionString, T defaultValue) where T: struct 
		{
			if (!string.IsNullOrEmpty(optionString))
				try
				{
					return (T)Enum.Parse(typeof(T), optionString);
				}
				catch (ArgumentException)
				{
					Log.WriteError(string.Format("Не удалось разобрать информацию {0}: {1}", typeof(T).ToString(), optionString));
				}
			else
				Log.WriteWarning(string.Format("Обязательная опция {0} не определена, будет присвоено значение по-умолчанию {1}", typeof(T).ToString(), defaultValue.ToString()));
			return defaultValue;
		}

		/// <summary>
		/// Reads the whole file as UTF-8 and hands the three raw strings to the string constructor,
		/// so a field left null becomes its default rather than an error. Exceptions from reading
		/// or deserializing the file are not caught here.
		/// </summary>
		public static ExtensionMetaInfo ParseFrom(string filePath)
		{
			var node = JsonConvert.Deserialize<Info>(File.ReadAllText(filePath, Encoding.UTF8));
			return new ExtensionMetaInfo(node.ThreadingMode, node.Mode, node.MandatoryType);
		}

		public object Clone()
		{
			return new ExtensionMetaInfo(ThreadingMode, Mode, MandatoryType);
		}

		/// <summary>
		/// Deserialization target that keeps the options as raw strings, so Parse can apply the
		/// defaults.
		/// </summary>
		private class Info
		{
			public string Mode;
			public string ThreadingMode;
			public string MandatoryType;
		}
	}

	[Serializable]
	public class ExtensionCoreInfo : IComparable
	{
		public string Name { get; private set; }

		public string Version
		{
			get { return string.Format("{0}.{1}.{2}.{3}", VersionMajor, VersionMinor, VersionApi, VersionRevision); }
		}

		private Version _Version;
		public int VersionMajor { get { return _Version.Major; } }
		public int VersionMinor { get { return _Version.Minor; } }
		/// <summary>
		/// The API number is stored as Version.Build, the third component.
		/// </summary>
		public int VersionApi { get { return _Version.Build; } }
		public int VersionRevision { get { return _Version.Revision; } }
		
		public ExtensionCoreInfo(string name, int versionMajor, int versionMinor, int versionApi, int versionRevision)
		{
			Name = name;
			_Version = new Version(versionMajor, versionMinor, versionApi, versionRevision);
		}
		/// <summary>
		/// Lets ExtensionInfo constructors adopt an instance returned by FromString, since a base
		/// constructor call can't hand back an object. Sharing the Version reference is harmless
		/// because System.Version is immutable.
		/// </summary>
		public ExtensionCoreInfo(ExtensionCoreInfo extension)
		{
			Name = extension.Name;
			_Version = extension._Version;
		}
		public override string ToString()
		{
			return string.Format("{0}-{1}", this.Name, this.Version);
		}
		public override bool Equals(object obj)
		{
			var objCast = obj as ExtensionCoreInfo;
			if (objCast == null)
				return false;

			// Name comparison is ordinal and case-sensitive, and all four version parts must
			// match.
			return (objCast.Name == Name) && _Version.Equals(objCast._Version);
		}
		public override int GetHashCode()
		{
			// Hashes the "name-version" text, which is built from the same name and four parts
			// that Equals compares, so equal instances hash alike.
			return ToString().GetHashCode();
		}
		/// <summary>
		/// Orders by version only when names are equal; entries with different names compare as 0.
		/// A null or non-ExtensionCoreInfo argument throws.
		/// </summary>
		public int CompareTo(object obj)
		{
			var objCast = obj as ExtensionCoreInfo;
			if (objCast == null)
			{
				throw new ArgumentException("Object is not a ExtensionInfo");
			}
			else
			{
				if (Name == objCast.Name)
					return _Version.CompareTo(objCast._Version);
				return 0;
			}
		}

		protected static ExtensionCoreInfo FromString(string s)
		{
			string extensionFullName = s.Replace("\r\n", "").Trim();
			int lastIndexOf = extensionFullName.LastIndexOf('-');
			if (lastIndexOf > 0 && lastIndexOf < extensionFullName.Length - 7)
			{
				string name = extensionFullName.Substring(0, lastIndexOf);
				string version = extensionFullName.Substring(lastIndexOf + 1);

				return FromString(name, version);
			}
			throw new ArgumentException();
		}
		/// <summary>
		/// Needs exactly four dot-separated parts, each read as a base-10 integer; a non-numeric
		/// part makes Convert.ToInt32 throw.
		/// </summary>
		protected static ExtensionCoreInfo FromString(string name, string version)
		{
			var versions = version.Split('.');
			if (versions.Length != 4)
				throw new ArgumentException();

			return new ExtensionCoreInfo(name, Convert.ToInt32(versions[0], 10), Convert.ToInt32(versions[1], 10), Convert.ToInt32(versions[2], 10), Convert.ToInt32(versions[3], 10));
		}
	}

	[Serializable]
	public class ExtensionInfo : ExtensionCoreInfo
	{
		public int DistributiveSizeInBytes = 0;
		/// <summary>
		/// new ExtensionMetaInfo() is the zero-filled struct, so each option holds its enum's 0
		/// value, not the defaults that Parse uses.
		/// </summary>
		public ExtensionMetaInfo MetaInfo = new ExtensionMetaInfo();

		public ExtensionInfo(string name, int versionMajor, int versionMinor, int versionApi, int versionRevision, ExtensionMetaInfo metaInfo = new ExtensionMetaInfo(), int distributiveSizeInBytes = 0) : base(name, versionMajor, versionMinor, versionApi, versionRevision)
		{
			DistributiveSizeInBytes = distributiveSizeInBytes;
			MetaInfo = metaInfo;
		}
		public ExtensionInfo(string name, string version, ExtensionMetaInfo metaInfo = new ExtensionMetaInfo(), int distributiveSizeInBytes = 0) : base(ExtensionCoreInfo.FromString(name, version))
		{
			MetaInfo = metaInfo;
			DistributiveSizeInBytes = distributiveSizeInBytes;
		}
		public ExtensionInfo(string fullName, ExtensionMetaInfo metaInfo = new ExtensionMetaInfo(), int distributiveSizeInBytes = 0) : base(ExtensionCoreInfo.FromString(fullName))
		{
			MetaInfo = metaInfo;
			DistributiveSizeInBytes = distributiveSizeInBytes;
		}

		public ExtensionInfo CloneNewApi(int versionApi)
		{
			return new ExtensionInfo(Name, VersionMajor, VersionMinor, versionApi, VersionRevision, metaInfo: ((ExtensionMetaInfo)MetaInfo.Clone()), distributiveSizeInBytes: DistributiveSizeInBytes);
		}
	}
}
