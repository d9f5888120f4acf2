using System;

namespace Plugin.DeviceService.DevicesImpl.Kkm
{
    /// <summary>
    /// Fatal status bits of a Pirit register (getStatusFlags).
    /// </summary>
    [Flags]
    public enum FatalStatus
    {
        NVRIncorrectCheckSum = 0x01,
        ConfigIncorrectCheckSum = 0x02,
        FM_InteraceError = 0x04,
        FM_IncorrectCheckSum = 0x08,
        FM_WriteError = 0x10,
        FiscalModuleNotAuth = 0x20,
        ECTP_FatalError = 0x40,
        ECTP_FM_Contradiction = 0x80,
    }

    /// <summary>
    /// Current status bits of a Pirit register (getStatusFlags).
    /// </summary>
    [Flags]
    public enum CurrentStatus
    {
        BeginnigOfWorkNotCalled = 0x001,
        NonFiscalMode = 0x002,
        SessionIsOpen = 0x004,
        SessionIsOutOf24 = 0x008,
        ECTP_ArchiveClosed = 0x010,
        ECTP_IsNotActivated = 0x020,
        NoFM_ToCloseSession = 0x040,
        IncorrectPasswordToFM = 0x080,
        NotClosedSessionNeedToRepeat = 0x100,
    }

    /// <summary>
    /// Document types of libOpenDocument; the low four bits of the document status hold the type
    /// of the open document.
    /// </summary>
    public enum DocumentType : byte
    {
        Service = 1,
        Sale = 2,
        Return = 3,
        Income = 4,
        OutCome = 5,
    }

    /// <summary>
    /// Speed indexes of the register's port (libSetSpeed).
    /// </summary>
    public enum BaudRate : byte
    {
        Rate_4800 = 1,
        Rate_9600 = 2,
        Rate_19200 = 4,
        Rate_38400 = 5,
        DefaultRate = 6,
        Rate_115200 = 7,
    }

    /// <summary>
    /// Font attribute of libPrintString.
    /// </summary>
    public enum FontAttrs : byte
    {
        Font10x20Bold = 0x11,
    }

    /// <summary>
    /// Where libPrintBarCode prints the barcode's text.
    /// </summary>
    public enum LinBarCodeTextPos : byte
    {
        NoText = 0,
    }

    /// <summary>
    /// Barcode types of libPrintBarCode.
    /// </summary>
    public enum BarCodeType : byte
    {
        QrCode = 8,
    }

    /// <summary>
    /// Codes that PiritLib.dll returns: the register's error codes, and the two that the wrapper
    /// gives when the library itself is missing.
    /// </summary>
    public enum DriverErrorCode
    {
        DLL_NOT_FOUND = -2,
        E_NOT_PIRIT_DLL = -1,
        SUCCESS = 0x00,
        DENIED_AT_THIS_MODE = 0x01,
        WRONG_FUNCTION_NUMBER = 0x02,
        WRONG_COMAND_FORMAT = 0x03,
        OVERFLOW_COM_PORT_BUFFER = 0x04,
        TIMEOUT = 0x05,
        WRONG_PASSWORD = 0x06,
        CRC_ERROR = 0x07,
        PAPER_END = 0x08,
        PRINTER_NOT_READY = 0x09,
        OVER_24_HOURS_SESSION = 0x0A,
        OVER_8_MIN_DIFFERENT = 0x0B,
        DATETIME_TRY_EARLY_THAN_DOCUMENT = 0x0C,
        WRONG_PASSWROD_FM = 0x0D,
        OUT_RESULT = 0x0E,
        NEED_CLOSE_SESSION = 0x0F,
        FATAL_KKT_ERROR = 0x20,
        NO_MEMORY_FOR_OPERATION = 0x21,
        ECTP_FORMAT = 0x41,
        ECTP_STATE = 0x42,
        ECTP_CRASH = 0x43,
        CRIPTO_CRASH = 0x44,
        NO_ECTP_RESOURCE = 0x45,
        ECTP_FULL = 0x46,
        WRONG_TIME = 0x47,
        NO_DATA_REQUESTED = 0x48,
        ANSWER_OVERLOAD = 0x49,
        ECT_NO_ANSWER = 0x4A,
        ERROR_ECT_TRANSFER = 0x4B,
    }

    /// <summary>
    /// Why the register answered 01h (libGetExErrorInfo request 1).
    /// </summary>
    public enum Ex_01h_ErrorCode
    {
        DOESNT_EXIST = 0,
        NOT_CALLED_START = 1,
        NONFISCAL_MODE = 2,
        ARCHIVE_IS_CLOSED = 3,
        ECTR_DISABLED = 4,
        ECTR_ENABLED = 5,
        NONERG_TOCLOSE_SESSION = 6,
        WRONG_PASSWORD_TOFM = 7,
        DOCUMENT_IS_NOT_OPEN = 8,
        PREVIOUS_DOCUMENT_IS_NOT_CLOSED = 9,
        REVERT_ON_COPY_OF_DOCUMENT = 10,
        DOC_STATUS_NOT_1 = 11,
        DOC_STATUS_NOT_1_OR_2 = 12,
        DOC_STATUS_NOT_1_OR_2_OR_3 = 13,
        DOC_STATUS_NOT_4 = 14,
        DOCUMENT_IS_CLOSED_IN_ECTP = 15,
        DOC_ISNT_SELL_OR_RETURN = 16,
        DOC_ISNT_IN_OR_OUT = 17,
        DOC_ISNT_SERVICE = 18,
        DOC_IS_SERVICE = 19,
        WRONG_ACTIVATED_ECTP = 20,
        FATAL_ECTP_ERROR = 21,
    }
}

namespace PiritDriver
{
    /// <summary>
    /// Result of a PiritLib call as VikiPrint compares it.
    /// </summary>
    public enum ErrCode
    {
        ERR_OK = 0,
    }
}
