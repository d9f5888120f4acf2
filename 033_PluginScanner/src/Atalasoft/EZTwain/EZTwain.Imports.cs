using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Plugin.Scanner.Atalasoft.EZTwain
{
	/// <summary>
	/// The native half of EZTwain: the entry points of Eztwain4.dll. A member without a group
	/// prefix is exported as TWAIN_&lt;name&gt;, one with a prefix (DIB_, DOC_, PDF_, ...) under its
	/// own name; a *Ptr member is the entry point without "Ptr" and returns a pointer to an ANSI
	/// string. A C# bool is the DLL's 4-byte BOOL.
	/// </summary>
	public abstract partial class EZTwain
	{
		private const string EZTWAIN_DLL = "Eztwain4.dll";

		#region Sources
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_GetSourceList")]
		public static extern bool GetSourceList();
		/// <summary>
		/// Copies the next source's name into pzName, which needs room for 34 characters.
		/// </summary>
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_GetNextSourceName")]
		public static extern bool GetNextSourceName(StringBuilder pzName);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_OpenSource")]
		public static extern bool OpenSource(String pzName);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_HasFeeder")]
		public static extern bool HasFeeder();
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_CloseSource")]
		public static extern bool CloseSource();
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_UnloadSourceManager")]
		public static extern bool UnloadSourceManager();
		/// <summary>
		/// 0 when the last operation succeeded.
		/// </summary>
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_LastErrorCode")]
		public static extern int LastErrorCode();
		#endregion

		#region Setup
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_UniversalLicense")]
		public static extern void UniversalLicense(String pzVendorName, uint nKey);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_SetLogFolder")]
		public static extern void SetLogFolder(String pzFolder);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_LogFile")]
		public static extern void LogFile(int fLog);
		#endregion

		#region Acquisition
		/// <summary>
		/// Acquires one page; returns its DIB handle, or zero.
		/// </summary>
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_Acquire")]
		public static extern IntPtr Acquire(IntPtr hwndApp);
		/// <summary>
		/// Acquires up to nMax pages into ahdib; returns how many.
		/// </summary>
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_AcquireToArray")]
		public static extern int AcquireToArray(IntPtr hwndApp, [In, Out] IntPtr[] ahdib, int nMax);
		#endregion

		#region DIB
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "DIB_Free")]
		public static extern void DIB_Free(IntPtr hdib);
		/// <summary>
		/// Size in bytes of the packed DIB (header, palette and pixels).
		/// </summary>
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "DIB_Size")]
		public static extern int DIB_Size(IntPtr hdib);
		/// <summary>
		/// A new grey DIB, nRatio times smaller each way.
		/// </summary>
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "DIB_ScaleToGray")]
		public static extern IntPtr DIB_ScaleToGray(IntPtr hdib, int nRatio);
		/// <summary>
		/// Writes the DIB in the format of the file's extension; 0 on success, below 0 on failure.
		/// </summary>
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "DIB_WriteToFilename")]
		public static extern int DIB_WriteToFilename(IntPtr hdib, String sFilename);
		/// <summary>
		/// Writes the DIB as a file of format nFormat into pBuffer; returns the bytes written.
		/// </summary>
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "DIB_WriteToBuffer")]
		public static extern int DIB_WriteToBuffer(IntPtr hdib, int nFormat, [Out] byte[] pBuffer, int nbMax);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "DIB_LoadFromBuffer")]
		public static extern IntPtr DIB_LoadFromBuffer(byte[] pBuffer, int nBytes);
		#endregion

		#region Multipage files
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_SetFileAppendFlag")]
		public static extern void SetFileAppendFlag(bool fAppend);
		/// <summary>
		/// The multipage calls return 0 on success, below 0 on failure.
		/// </summary>
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_BeginMultipageFile")]
		public static extern int BeginMultipageFile(String sFileName);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_DibWritePage")]
		public static extern int DibWritePage(IntPtr hdib);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_EndMultipageFile")]
		public static extern int EndMultipageFile();
		#endregion

		#region String results
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_SourceName")]
		private static extern IntPtr SourceNamePtr();
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "DIB_PrinterName")]
		private static extern IntPtr DIB_PrinterNamePtr(int i);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "DOC_Filename")]
		private static extern IntPtr DOC_FilenamePtr(IntPtr hdoc);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_ExtensionFromFormat")]
		private static extern IntPtr ExtensionFromFormatPtr(int nFF, String sDefExt);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_TiffTagAscii")]
		private static extern IntPtr TiffTagAsciiPtr(String sFilename, int nPage, int nTag);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "PDF_DocumentProperty")]
		private static extern IntPtr PDF_DocumentPropertyPtr(String sFilename, String sProperty);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_LastOutputFile")]
		private static extern IntPtr LastOutputFilePtr();
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "UPLOAD_Response")]
		private static extern IntPtr UPLOAD_ResponsePtr();
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_LastErrorText")]
		private static extern IntPtr LastErrorTextPtr();
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_NextSourceName")]
		private static extern IntPtr NextSourceNamePtr();
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_DefaultSourceName")]
		private static extern IntPtr DefaultSourceNamePtr();
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "BARCODE_EngineName")]
		private static extern IntPtr BARCODE_EngineNamePtr(int nEngine);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "BARCODE_TypeName")]
		private static extern IntPtr BARCODE_TypeNamePtr(int nType);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "BARCODE_Text")]
		private static extern IntPtr BARCODE_TextPtr(int n);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "OCR_EngineName")]
		private static extern IntPtr OCR_EngineNamePtr(int nEngine);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "OCR_Text")]
		private static extern IntPtr OCR_TextPtr();
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "CONTAINER_StringValue")]
		private static extern IntPtr CONTAINER_StringValuePtr(int hcon, int n);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_CustomData")]
		private static extern IntPtr CustomDataPtr();
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_ExtendedInfoString")]
		private static extern IntPtr ExtendedInfoStringPtr(int eiCode, int n);
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_LogFileName")]
		private static extern IntPtr LogFileNamePtr();
		[DllImport(EZTWAIN_DLL, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "TWAIN_BuildName")]
		private static extern IntPtr BuildNamePtr();
		#endregion
	}
}
