/*
 * Declares the .NET view of a COM fiscal-register driver: two dual COM interfaces, the second
 * extending the first with barcode members, and an alignment enum. Callers work with one COM
 * object as shared state. They assign input properties such as Password, Price, Quantity or
 * StringForPrinting, then call a parameterless method that returns an int and read output
 * properties afterwards. Calls go through the DispIds and interface slots given here, so the
 * declared member order and numbers must stay as written.
 */
namespace DrvFRLib
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// With no InterfaceType attribute this is a dual interface. For a ComImport interface the CLR
    /// builds its slots only from members declared here, not from the listed bases, so every
    /// inherited operation is declared again. TypeIdentifier lets the runtime treat this type as
    /// equivalent to other types carrying the same GUID.
    /// </summary>
    [ComImport, Guid("6D5AE171-6E17-4E72-B512-5FE89F5D8E3B"), TypeIdentifier]
    public interface IDrvFR47 : IDrvFR46, IDrvFR45, IDrvFR44, IDrvFR14, IDrvFR13, IDrvFR12, IDrvFR11, IDrvFR10, IDrvFR9, IDrvFR8, IDrvFR7, IDrvFR6, IDrvFR4, IDrvFR3, IDrvFR2, IDrvFR
    {
        /// <summary>
        /// Every method in this interface takes no arguments. Inputs must be set as properties
        /// before the call, and the int return is the only value handed back directly.
        /// </summary>
        [DispId(2)]
        int Beep();
        [DispId(5)]
        int CancelCheck();
        [DispId(6)]
        int CashIncome();
        [DispId(7)]
        int CashOutcome();
        [DispId(8)]
        int Charge();
        [DispId(9)]
        int CheckSubTotal();
        [DispId(10)]
        int CloseCheck();
        [DispId(12)]
        int ConfirmDate();
        [DispId(13)]
        int Connect();
        [DispId(14)]
        int ContinuePrint();
        [DispId(0x10)]
        int CutCheck();
        [DispId(0x13)]
        int Disconnect();
        [DispId(20)]
        int Discount();
        [DispId(0x1d)]
        int FeedDocument();
        [DispId(0x23)]
        int GetCashReg();
        [DispId(0x27)]
        int GetECRStatus();
        [DispId(40)]
        int GetShortECRStatus();
        [DispId(0x29)]
        int GetExchangeParam();
        [DispId(0x33)]
        int GetTableStruct();
        [DispId(60)]
        int OpenCheck();
        [DispId(0x3d)]
        int OpenDrawer();
        [DispId(0x3f)]
        int PrintDepartmentReport();
        [DispId(0x42)]
        int PrintReportWithCleaning();
        [DispId(0x43)]
        int PrintReportWithoutCleaning();
        [DispId(0x44)]
        int PrintString();
        [DispId(0x49)]
        int ReadTable();
        [DispId(0x51)]
        int ReturnSale();
        [DispId(0x53)]
        int Sale();
        [DispId(0x56)]
        int SetDate();
        [DispId(0x59)]
        int SetExchangeParam();
        [DispId(0x5e)]
        int SetTime();
        [DispId(0x6b)]
        int WriteTable();

        /// <summary>
        /// Properties hold state on the single driver object between calls, so a value set for one
        /// operation stays in place for later ones unless reassigned.
        /// </summary>
        int BaudRate { [DispId(110)] get; [DispId(110)] [param: In] set; }

        int CheckType { [DispId(113)] get; [DispId(113)] [param: In] set; }

        int ComNumber { [DispId(114)] get; [DispId(114)] [param: In] set; }

        /// <summary>
        /// Currency marshaling passes a COM CY, a 64-bit integer scaled by 10000, so only four
        /// fraction digits survive. For example, 12.34 crosses as 123400. A decimal outside the CY
        /// range fails to convert instead of being truncated.
        /// </summary>
        decimal ContentsOfCashRegister { [DispId(115)] [return: MarshalAs(UnmanagedType.Currency)] get; }

        /// <summary>
        /// A DateTime is marshaled by default as a COM DATE, a double counting days. Date and Time
        /// both travel in this form.
        /// </summary>
        DateTime Date { [DispId(0x7a)] get; [DispId(0x7a)] [param: In] set; }

        double DiscountOnCheck { [DispId(126)] get; [DispId(126)] [param: In] set; }

        int ECRMode { [DispId(0x89)] get; }

        int FieldNumber { [DispId(0x93)] get; [DispId(0x93)] [param: In] set; }

        int FirstLineNumber { [DispId(0x96)] get; [DispId(0x96)] [param: In] set; }

        /// <summary>
        /// Strings cross as BSTRs in both directions.
        /// </summary>
        string INN { [DispId(0xa2)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0xa2)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        int LineNumber { [DispId(0xb2)] get; [DispId(0xb2)] [param: In] set; }

        int LogicalNumber { [DispId(0xb3)] get; }

        int OpenDocumentNumber { [DispId(0xba)] get; }

        int Password { [DispId(0xbc)] get; [DispId(0xbc)] [param: In] set; }

        decimal Price { [DispId(0xc0)] [return: MarshalAs(UnmanagedType.Currency)] get; [DispId(0xc0)] [param: In, MarshalAs(UnmanagedType.Currency)] set; }

        double Quantity { [DispId(0xc1)] get; [DispId(0xc1)] [param: In] set; }

        int RegisterNumber { [DispId(0xc6)] get; [DispId(0xc6)] [param: In] set; }

        string ResultCodeDescription { [DispId(0xca)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        string RNM { [DispId(0xcc)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0xcc)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        int RowNumber { [DispId(0xce)] get; [DispId(0xce)] [param: In] set; }

        string SerialNumber { [DispId(0xd0)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0xd0)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        int SessionNumber { [DispId(0xd1)] get; [DispId(0xd1)] [param: In] set; }

        string StringForPrinting { [DispId(0xd8)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0xd8)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        int StringQuantity { [DispId(0xd9)] get; [DispId(0xd9)] [param: In] set; }

        decimal Summ1 { [DispId(0xda)] [return: MarshalAs(UnmanagedType.Currency)] get; [DispId(0xda)] [param: In, MarshalAs(UnmanagedType.Currency)] set; }

        decimal Summ2 { [DispId(0xdb)] [return: MarshalAs(UnmanagedType.Currency)] get; [DispId(0xdb)] [param: In, MarshalAs(UnmanagedType.Currency)] set; }

        decimal Summ3 { [DispId(220)] [return: MarshalAs(UnmanagedType.Currency)] get; [DispId(220)] [param: In, MarshalAs(UnmanagedType.Currency)] set; }

        /// <summary>
        /// Summ4, Timeout and BarcodeParameter3/4 list the setter first. Accessors are emitted in
        /// the order written, so swapping them would move slots.
        /// </summary>
        decimal Summ4 { [DispId(0xdd)] [param: In, MarshalAs(UnmanagedType.Currency)] set; [DispId(0xdd)] [return: MarshalAs(UnmanagedType.Currency)] get; }

        int TableNumber { [DispId(0xdf)] get; [DispId(0xdf)] [param: In] set; }

        DateTime Time { [DispId(0xe4)] get; [DispId(0xe4)] [param: In] set; }

        int Timeout { [DispId(0xe5)] [param: In] set; [DispId(0xe5)] get; }

        bool UseReceiptRibbon { [DispId(0xf3)] get; [DispId(0xf3)] [param: In] set; }

        int ValueOfFieldInteger { [DispId(0xf5)] get; [DispId(0xf5)] [param: In] set; }

        string ValueOfFieldString { [DispId(0xf6)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0xf6)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// These members come after the property block. New members must go at the end so existing
        /// slot positions do not shift.
        /// </summary>
        [DispId(0xa9)]
        int PrintStringWithFont();

        int FontType { [DispId(0xf7)] get; [DispId(0xf7)] [param: In] set; }

        int ClicheStringNumber { [DispId(0x13c)] get; [DispId(0x13c)] [param: In] set; }

        [DispId(0x15b)]
        int DiscountOnSlipDocument();
        [DispId(0x1d9)]
        int GetLongSerialNumberAndLongRNM();

        bool IsFMSessionOpen { [DispId(0x1de)] get; }

        bool IsFM24HoursOver { [DispId(0x1df)] get; }

        [DispId(0x260)]
        int OpenSession();
        [DispId(0x265)]
        int WaitForPrinting();
        [DispId(0x27f)]
        int PrintBarcodeGraph();
    }

    /// <summary>
    /// Adds barcode input properties and one print action to everything in IDrvFR47. As with
    /// IDrvFR47, base members are not inherited into its slots.
    /// </summary>
    [ComImport, Guid("A9BFA98D-04ED-4B1E-A874-4C6C3A91930E"), TypeIdentifier]
    public interface IDrvFR48 : IDrvFR47, IDrvFR46, IDrvFR45, IDrvFR44, IDrvFR14, IDrvFR13, IDrvFR12, IDrvFR11, IDrvFR10, IDrvFR9, IDrvFR8, IDrvFR7, IDrvFR6, IDrvFR4, IDrvFR3, IDrvFR2, IDrvFR
    {
        string BarCode { [DispId(0x67)] [return: MarshalAs(UnmanagedType.BStr)] get; [DispId(0x67)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        int BarcodeType { [DispId(0x27c)] get; [DispId(0x27c)] [param: In] set; }

        /// <summary>
        /// The enum-typed property passes its value as the underlying integer, 0 to 2.
        /// </summary>
        TBarcodeAlignment BarcodeAlignment { [DispId(640)] get; [DispId(640)] [param: In] set; }

        int BarcodeParameter1 { [DispId(0x7a8)] get; [DispId(0x7a8)] [param: In] set; }

        int BarcodeParameter2 { [DispId(0x7a9)] get; [DispId(0x7a9)] [param: In] set; }

        int BarcodeParameter3 { [DispId(0x7aa)] [param: In] set; [DispId(0x7aa)] get; }

        int BarcodeParameter4 { [DispId(0x7ab)] [param: In] set; [DispId(0x7ab)] get; }

        int BarcodeParameter5 { [DispId(0x7ac)] get; [DispId(0x7ac)] [param: In] set; }

        int BarcodeStartBlockNumber { [DispId(0x7ad)] get; [DispId(0x7ad)] [param: In] set; }

        /// <summary>
        /// Like the other actions, it takes its inputs from properties assigned beforehand.
        /// </summary>
        [DispId(0x7ae)]
        int LoadAndPrint2DBarcode();
    }

    /// <summary>
    /// The two-argument TypeIdentifier matches this enum by scope GUID and full name rather than by
    /// assembly.
    /// </summary>
    [Guid("E6D6AEFE-F942-45D9-847F-B307AA023A83"), TypeIdentifier("332c8050-469c-4b4d-a192-68cd3cb252ba", "DrvFRLib.TBarcodeAlignment")]
    public enum TBarcodeAlignment
    {
        /// <summary>
        /// The values are explicit because the integer, not the name, is what reaches the driver.
        /// </summary>
        baCenter = 0,
        baLeft = 1,
        baRight = 2
    }
}
