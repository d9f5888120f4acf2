using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Plugin.Scanner.Atalasoft.EZTwain
{
	public abstract partial class EZTwain
	{
		#region Commonly Used Methods
		/// <summary>
		/// Turn a DIB into an Image (.NET)
		/// </summary>
		public static Image DIB_ToImage(IntPtr hdib)
		{
			// Returns null when hdib is zero; otherwise the caller owns the returned Image and
			// must dispose it.
			Image i = null;
			if (hdib != IntPtr.Zero)
			{
				// The BMP file form adds a 14-byte file header in front of the DIB bytes, so the
				// buffer gets 100 bytes of room beyond DIB_Size.
				byte[] b = new byte[DIB_Size(hdib) + 100];
				DIB_WriteToBuffer(hdib, 2 /* BMP */, b, b.Length);
				MemoryStream ms = new MemoryStream(b, false);     
				// GDI+ expects the source stream to stay usable for the life of an Image read from
				// it. Returning a clone lets the temporary image be disposed here.
				Image t = Image.FromStream(ms);
				i = (Image)t.Clone();
				t.Dispose();
			}
			return i;
		}
		/// <summary>
		/// Returns a DIB loaded from stream
		/// </summary>
		public static IntPtr DIB_FromStream(Stream stream)
		{
			IntPtr h = IntPtr.Zero;
			// The buffer is sized from the full Length but filled from the current position, so
			// the stream must be positioned at its start.
			byte[] data = new byte[stream.Length];
			stream.Read(data, 0, data.Length);
			h = DIB_LoadFromBuffer(data, data.Length);
			return h;
		}
		/// <summary>
		/// Creates a DIB from a Image object
		/// </summary>
		public static IntPtr DIB_FromImage(Image image)
		{
			MemoryStream m = new MemoryStream();
			// Save leaves the stream positioned at its end. The seek below rewinds it, because
			// DIB_FromStream reads from the current position.
			image.Save(m, ImageFormat.Bmp);
			m.Seek(0, SeekOrigin.Begin);
			return DIB_FromStream(m);
		}
		/// <summary>
		/// Returns the product name of the currently selected TWAIN source
		/// </summary>
		public static String SourceName()
		{
			// Each string getter here copies a zero-terminated ANSI string out of native memory.
			// Marshal.PtrToStringAnsi yields null, not an empty string, when the native pointer is
			// zero.
			return Marshal.PtrToStringAnsi(SourceNamePtr());
		}
		/// <summary>
		/// Returns the name of dialog user chooses printer from.  Empty string if default printer should be used.
		/// </summary>
		public static String DIB_PrinterName(int i)
		{
			return Marshal.PtrToStringAnsi(DIB_PrinterNamePtr(i));
		}
		/// <summary>
		/// Returns the Filename of a Doc object (when using WriteDocument(), Upload(), etc.).
		/// </summary>
		public static String DOC_Filename(IntPtr hdoc)
		{
			return Marshal.PtrToStringAnsi(DOC_FilenamePtr(hdoc));
		}
		/// <summary>
		/// Returns a standard file extension appropriate for the specified graphic format.
		/// </summary>
		public static String ExtensionFromFormat(int nFF, String sDefExt)
		{
			return Marshal.PtrToStringAnsi(ExtensionFromFormatPtr(nFF, sDefExt));
		}
		/// <summary>
		/// Returns value of a specified TIFF tag.
		/// </summary>
		public static String TiffTagAscii(String sFilename, int nPage, int nTag)
		{
			return Marshal.PtrToStringAnsi(TiffTagAsciiPtr(sFilename, nPage, nTag));
		}
		/// <summary>
		/// Returns a BasePDF document property, such as ModDate, CreationDate, or Creator.
		/// </summary>
		public static String PDF_DocumentProperty(String sFilename, String sProperty)
		{
			return Marshal.PtrToStringAnsi(PDF_DocumentPropertyPtr(sFilename, sProperty));
		}
		/// <summary>
		/// This function returns the name of the last file saved by EZ_SaveDIB/EZ_SaveFile/EZ_SaveSelectedFile/EZ_SaveDIBAs or TWAIN_AcquireFileEx or TWAIN_AcquireEx.  
		/// With TWAIN_AcquireEx, only files saved by EZTWAIN's internal file-saving routines are returned - TWAIN__AcquireEx may also return other files compressed by TWAIN, but EZTWAIN may not return the correct name of files not compressed under control of EZTWAIN.
		/// </summary>
		public static String LastOutputFile()
		{
			return Marshal.PtrToStringAnsi(LastOutputFilePtr());
		}
		/// <summary>
		/// Returns Server Response from UPLOAD operation.
		/// </summary>
		public static String UPLOAD_Response()
		{
			return Marshal.PtrToStringAnsi(UPLOAD_ResponsePtr());
		}
		/// <summary>
		/// Returns the text of the last error, if LastErrorCode() is nonzero.
		/// </summary>
		public static String LastErrorText()
		{
			return Marshal.PtrToStringAnsi(LastErrorTextPtr());
		}
		/// <summary>
		/// Used to enumerate TWAIN sources, without changing the currently open source.
		/// </summary>
		public static String NextSourceName()
		{
			return Marshal.PtrToStringAnsi(NextSourceNamePtr());
		}
		/// <summary>
		/// Returns the name of the default TWAIN source.
		/// </summary>
		public static String DefaultSourceName()
		{
			return Marshal.PtrToStringAnsi(DefaultSourceNamePtr());
		}
		/// <summary>
		/// Returns the name of the currently active barcode reading engine.
		/// </summary>
		public static String BARCODE_EngineName(int nEngine)
		{
			return Marshal.PtrToStringAnsi(BARCODE_EngineNamePtr(nEngine));
		}
		/// <summary>
		/// Returns the text description of a barcode (or other property).
		/// </summary>
		public static String BARCODE_TypeName(int nType)
		{
			return Marshal.PtrToStringAnsi(BARCODE_TypeNamePtr(nType));
		}
		/// <summary>
		/// Returns the text of a barcode.
		/// </summary>
		public static String BARCODE_Text(int n)
		{
			return Marshal.PtrToStringAnsi(BARCODE_TextPtr(n));
		}
		/// <summary>
		/// Returns the name of the currently active OCR engine.
		/// </summary>
		public static String OCR_EngineName(int nEngine)
		{
			return Marshal.PtrToStringAnsi(OCR_EngineNamePtr(nEngine));
		}
		/// <summary>
		/// Returns text recognized during OCRRead().
		/// </summary>
		public static String OCR_Text()
		{
			return Marshal.PtrToStringAnsi(OCR_TextPtr());
		}
		/// <summary>
		/// Returns the n-th string of the hcon container.
		/// </summary>
		public static String CONTAINER_StringValue(int hcon, int n)
		{
			return Marshal.PtrToStringAnsi(CONTAINER_StringValuePtr(hcon, n));
		}
		/// <summary>
		/// Returns the last image header (supplied by TW_DEVICEEVENT) after the user's last scan.
		/// </summary>
		public static String CustomData()
		{
			return Marshal.PtrToStringAnsi(CustomDataPtr());
		}
		/// <summary>
		/// Returns extended image information of the specified type.
		/// </summary>
		public static String ExtendedInfoString(int eiCode, int n)
		{
			return Marshal.PtrToStringAnsi(ExtendedInfoStringPtr(eiCode, n));
		}
		/// <summary>
		/// Returns name of log file written by LogFile usually named EZTWAIN.LOG
		/// </summary>
		public static String LogFileName()
		{
			return Marshal.PtrToStringAnsi(LogFileNamePtr());
		}
		/// <summary>
		/// Returns string describing the specified EZTwain build.
		/// </summary>
		public static String BuildName()
		{
			return Marshal.PtrToStringAnsi(BuildNamePtr());
		}	
		#endregion
	}
}
