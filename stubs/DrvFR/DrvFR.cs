// DrvFR.cs - stand-in for the Shtrikh-M fiscal register driver's COM object (coclass DrvFR,
// ProgId AddIn.DrvFR, CLSID E187099F-8C5C-4723-8866-D8DBB6353ADE), written for this project.
// There is no COM under Mono: Shtrikh.Create finds this class by the ProgId as a .NET type
// ("AddIn.DrvFR, DrvFR", beside DeviceService.dll) and uses it through the driver's interfaces
// DrvFRLib.IDrvFR47/IDrvFR48 that DeviceService.dll declares.
//
// There is no register: one register's state is kept in memory for the life of the process
// (session, open check and its sums, cash in the drawer, document counter, tables, clock) and
// each command answers from it with the driver's result codes:
//   0    no error
//   -1   no connection (COM port number below 1)
//   69   the payments are less than the check's total
//   70   not enough cash in the drawer
//   74   a check is open, the operation is not possible
//   115  the command is not supported in this mode (no check open, wrong password)
// A command that comes before Connect connects first, as the driver does. Printing prints nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DrvFRLib;

namespace AddIn
{
    [ComVisible(true), Guid("E187099F-8C5C-4723-8866-D8DBB6353ADE"), ProgId("AddIn.DrvFR")]
    public class DrvFR : DrvFRLib.DrvFR, IDrvFR48
    {
        private const int NoConnection = -1;
        private const int PaymentLessThanTotal = 69;
        private const int NotEnoughCash = 70;
        private const int CheckIsOpen = 74;
        private const int NotInThisMode = 115;

        private static readonly object Lock = new object();
        private static bool SessionOpen;
        private static DateTime SessionOpened;
        private static int ClosedSessions;
        private static bool CheckOpen;
        private static int OpenCheckType;
        private static decimal CheckSum;
        private static int DocumentCount;
        private static decimal Drawer;
        private static TimeSpan ClockOffset;
        private static readonly Dictionary<string, int> IntegerFields = new Dictionary<string, int>();
        private static readonly Dictionary<string, string> StringFields = new Dictionary<string, string>
        {
            { "5.1.1", "НАЛИЧНЫМИ" }, { "5.2.1", "КРЕДИТОМ" }, { "5.3.1", "ТАРОЙ" }, { "5.4.1", "ПЛАТ. КАРТОЙ" },
        };

        private bool _Connected;
        private int _Result;

        public DrvFR()
        {
            Password = 1;
        }

        // Commands

        public int Connect()
        {
            _Connected = ComNumber >= 1;
            return Answer(_Connected ? 0 : NoConnection);
        }

        public int Disconnect() { _Connected = false; return Answer(0); }
        public int Beep() { return Command(() => 0); }
        public int CutCheck() { return Command(() => 0); }
        public int FeedDocument() { return Command(() => 0); }
        public int OpenDrawer() { return Command(() => 0); }
        public int PrintString() { return Command(() => 0); }
        public int PrintStringWithFont() { return Command(() => 0); }
        public int PrintBarcodeGraph() { return Command(() => 0); }
        public int LoadAndPrint2DBarcode() { return Command(() => 0); }
        public int WaitForPrinting() { return Command(() => 0); }
        public int ContinuePrint() { return Command(() => 0); }
        public int PrintDepartmentReport() { return Command(() => CheckOpen ? CheckIsOpen : 0); }
        public int GetExchangeParam() { return Command(() => 0); }
        public int SetExchangeParam() { return Command(() => 0); }

        public int GetECRStatus()
        {
            return Command(() =>
            {
                Date = Time = DateTime.Now + ClockOffset;
                return 0;
            });
        }

        public int GetShortECRStatus() { return GetECRStatus(); }

        public int OpenSession()
        {
            return Command(() =>
            {
                if (SessionOpen)
                    return NotInThisMode;
                OpenSessionNow();
                return 0;
            });
        }

        public int OpenCheck()
        {
            return Command(() =>
            {
                if (CheckOpen)
                    return CheckIsOpen;
                OpenCheckNow(CheckType);
                return 0;
            });
        }

        public int Sale() { return Register(0); }
        public int ReturnSale() { return Register(2); }

        public int Discount() { return Command(() => CheckOpen ? Add(-Summ1) : NotInThisMode); }
        public int Charge() { return Command(() => CheckOpen ? Add(Summ1) : NotInThisMode); }

        public int DiscountOnSlipDocument()
        {
            return Command(() => CheckOpen ? Add(-Math.Round(CheckSum * (decimal)DiscountOnCheck / 100M, 2)) : NotInThisMode);
        }

        public int CheckSubTotal()
        {
            return Command(() =>
            {
                if (!CheckOpen)
                    return NotInThisMode;
                Summ1 = CheckSum;
                return 0;
            });
        }

        /// <summary>
        /// Summ1 is cash, Summ2-Summ4 the other kinds of payment; change comes out of the cash.
        /// </summary>
        public int CloseCheck()
        {
            return Command(() =>
            {
                if (!CheckOpen)
                    return NotInThisMode;
                decimal other = Summ2 + Summ3 + Summ4;
                if (Summ1 + other < CheckSum)
                    return PaymentLessThanTotal;
                decimal cash = Math.Max(CheckSum - other, 0M);
                if (OpenCheckType == 2 && cash > Drawer)
                    return NotEnoughCash;
                Drawer += OpenCheckType == 2 ? -cash : cash;
                CheckOpen = false;
                DocumentCount++;
                return 0;
            });
        }

        public int CancelCheck()
        {
            return Command(() =>
            {
                if (!CheckOpen)
                    return NotInThisMode;
                CheckOpen = false;
                return 0;
            });
        }

        public int CashIncome() { return Cash(Summ1); }
        public int CashOutcome() { return Cash(-Summ1); }

        public int GetCashReg()
        {
            return Command(() =>
            {
                ContentsOfCashRegister = RegisterNumber == 241 ? Drawer : 0M;
                return 0;
            });
        }

        /// <summary>Z report: closes the session.</summary>
        public int PrintReportWithCleaning()
        {
            return Command(() =>
            {
                if (CheckOpen)
                    return CheckIsOpen;
                if (SessionOpen)
                {
                    SessionOpen = false;
                    ClosedSessions++;
                }
                DocumentCount++;
                return 0;
            });
        }

        /// <summary>X report.</summary>
        public int PrintReportWithoutCleaning() { return Command(() => CheckOpen ? CheckIsOpen : 0); }

        public int GetLongSerialNumberAndLongRNM() { return Command(() => Password == 30 ? 0 : NotInThisMode); }

        public int ReadTable()
        {
            return Command(() =>
            {
                int value;
                string text;
                ValueOfFieldInteger = IntegerFields.TryGetValue(FieldKey, out value) ? value : 0;
                ValueOfFieldString = StringFields.TryGetValue(FieldKey, out text) ? text : "";
                return 0;
            });
        }

        public int WriteTable()
        {
            return Command(() =>
            {
                IntegerFields[FieldKey] = ValueOfFieldInteger;
                StringFields[FieldKey] = ValueOfFieldString ?? "";
                return 0;
            });
        }

        /// <summary>The cliche (table 4) has four rows; other tables one.</summary>
        public int GetTableStruct()
        {
            return Command(() =>
            {
                RowNumber = TableNumber == 4 ? 4 : 1;
                return 0;
            });
        }

        /// <summary>The date takes effect when ConfirmDate repeats it.</summary>
        public int SetDate() { return Command(() => 0); }

        public int ConfirmDate()
        {
            return Command(() =>
            {
                ClockOffset = Date.Date - DateTime.Today;
                return 0;
            });
        }

        public int SetTime()
        {
            return Command(() =>
            {
                DateTime now = DateTime.Now + ClockOffset;
                ClockOffset += now.Date + Time.TimeOfDay - now;
                return 0;
            });
        }

        // Properties

        public int BaudRate { get; set; }
        public int CheckType { get; set; }
        public int ComNumber { get; set; }
        public decimal ContentsOfCashRegister { get; private set; }
        public DateTime Date { get; set; }
        public double DiscountOnCheck { get; set; }
        public int FieldNumber { get; set; }
        public int FirstLineNumber { get; set; }
        public string INN { get; set; }
        public int LineNumber { get; set; }
        public int LogicalNumber { get { return 1; } }
        public int OpenDocumentNumber { get { return DocumentCount; } }
        public int Password { get; set; }
        public decimal Price { get; set; }
        public double Quantity { get; set; }
        public int RegisterNumber { get; set; }
        public string RNM { get; set; }
        public int RowNumber { get; set; }
        public string SerialNumber { get; set; }
        public int SessionNumber { get; set; }
        public string StringForPrinting { get; set; }
        public int StringQuantity { get; set; }
        public decimal Summ1 { get; set; }
        public decimal Summ2 { get; set; }
        public decimal Summ3 { get; set; }
        public decimal Summ4 { get; set; }
        public int TableNumber { get; set; }
        public DateTime Time { get; set; }
        public int Timeout { get; set; }
        public bool UseReceiptRibbon { get; set; }
        public int ValueOfFieldInteger { get; set; }
        public string ValueOfFieldString { get; set; }
        public int FontType { get; set; }
        public int ClicheStringNumber { get; set; }
        public string BarCode { get; set; }
        public int BarcodeType { get; set; }
        public TBarcodeAlignment BarcodeAlignment { get; set; }
        public int BarcodeParameter1 { get; set; }
        public int BarcodeParameter2 { get; set; }
        public int BarcodeParameter3 { get; set; }
        public int BarcodeParameter4 { get; set; }
        public int BarcodeParameter5 { get; set; }
        public int BarcodeStartBlockNumber { get; set; }

        public bool IsFMSessionOpen { get { lock (Lock) return SessionOpen; } }
        public bool IsFM24HoursOver { get { lock (Lock) return SessionOpen && DateTime.Now - SessionOpened > TimeSpan.FromHours(24); } }

        /// <summary>
        /// Mode of the register: 2 session open, 3 session open and 24 hours over, 4 session closed,
        /// 8 a document open.
        /// </summary>
        public int ECRMode
        {
            get
            {
                lock (Lock)
                    return CheckOpen ? 8 : !SessionOpen ? 4 : IsFM24HoursOver ? 3 : 2;
            }
        }

        public string ResultCodeDescription
        {
            get
            {
                switch (_Result)
                {
                    case 0: return "Ошибок нет";
                    case NoConnection: return "Нет связи";
                    case PaymentLessThanTotal: return "Сумма всех типов оплаты меньше итога чека";
                    case NotEnoughCash: return "Не хватает наличности в кассе";
                    case CheckIsOpen: return "Открыт чек - операция невозможна";
                    case NotInThisMode: return "Команда не поддерживается в данном режиме";
                    default: return "Неизвестная ошибка";
                }
            }
        }

        // The register

        private string FieldKey
        {
            get { return TableNumber + "." + RowNumber + "." + FieldNumber; }
        }

        private int Answer(int result)
        {
            _Result = result;
            return result;
        }

        /// <summary>
        /// Runs a command against the register's state, connecting first if not connected; the
        /// status properties follow the state after every command.
        /// </summary>
        private int Command(Func<int> command)
        {
            if (!_Connected && Connect() != 0)
                return NoConnection;
            lock (Lock)
            {
                int result = command();
                SerialNumber = "0012345678";
                INN = "007712345678";
                RNM = "0000000012345678";
                SessionNumber = ClosedSessions;
                return Answer(result);
            }
        }

        private static void OpenSessionNow()
        {
            SessionOpen = true;
            SessionOpened = DateTime.Now;
        }

        private static void OpenCheckNow(int type)
        {
            if (!SessionOpen)
                OpenSessionNow();
            CheckOpen = true;
            OpenCheckType = type;
            CheckSum = 0M;
        }

        /// <summary>
        /// Sale and ReturnSale open a check of their type if none is open; a check of the other type
        /// refuses them.
        /// </summary>
        private int Register(int type)
        {
            return Command(() =>
            {
                if (!CheckOpen)
                    OpenCheckNow(type);
                else if (OpenCheckType != type)
                    return NotInThisMode;
                return Add(Math.Round(Price * (decimal)Quantity, 2));
            });
        }

        private static int Add(decimal amount)
        {
            CheckSum += amount;
            return 0;
        }

        private int Cash(decimal amount)
        {
            return Command(() =>
            {
                if (CheckOpen)
                    return CheckIsOpen;
                if (Drawer + amount < 0M)
                    return NotEnoughCash;
                if (!SessionOpen)
                    OpenSessionNow();
                Drawer += amount;
                DocumentCount++;
                return 0;
            });
        }
    }
}
