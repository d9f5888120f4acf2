/*
 * Drives a VIKI Print cash register through the PiritLib driver by implementing the IKkm
 * operations as thin wrappers around driver calls that return integer result codes. Most methods
 * stop at the first call that does not return ERR_OK and pass that code back. A receipt is built
 * by OpenCheck, then SaleReturn for each item, then CloseCheck, or CancelCheck to abandon it. When
 * the payment method is SalaryPaymentMethod, those same calls instead open a service document and
 * print every line as text through SalaryOpenBill, PrintPosition and SalaryCloseBill. ToCut,
 * changed only by SetCuttingType, decides whether a paper cut follows the closing of a document.
 */
using System;
using System.Linq;
using PiritDriver;
using Json;
using System.Globalization;
using System.Reflection;
using System.IO;

namespace Plugin.DeviceService.DevicesImpl.Kkm
{
    /// <summary>
    /// Device failures come back as returned codes rather than exceptions. The exceptions are
    /// Create, and malformed JSON arguments, which fail in casts or parsing.
    /// </summary>
    class VikiPrint : IKkm
    {
        #region Поля и свойства

        /// <summary>
        /// Обрезать ли чек
        /// </summary>
        private bool ToCut = false;

        /// <summary>
        /// Текущая скорость связи
        /// </summary>
        private BaudRate CurrentBaudRate = BaudRate.DefaultRate;

        /// <summary>
        /// Таблица настроек с паролем
        /// </summary>
        private const int PasswordTable = 20;

        /// <summary>
        /// Таблица настроек с наименованиями видов оплаты
        /// </summary>
        private const int PaymentNamesTable = 32;

        /// <summary>
        /// Таблица настроек параметров печати
        /// </summary>
        private const int PrintSettingsTable = 1;

        /// <summary>
        /// Способ оплаты "Контроль выплаты (зарплаты)"
        /// </summary>
        private const int SalaryPaymentMethod = 1;

        /// <summary>
        /// Код команды закрытия документа
        /// </summary>
        private const int CloseDocumentCommand = 50;

        #endregion Поля и свойства

        #region Конструкторы

        /// <summary>
        /// No device access happens here; the driver is first used by Create.
        /// </summary>
        public VikiPrint()
            : base()
        {
        }

        #endregion Конструкторы

        #region Методы IKkm

        /// <summary>
        /// Runs the driver's start command when the device object is created. A missing
        /// PiritLib.dll shows up as DllNotFoundException on this first call and is rethrown as a
        /// plain Exception naming the folder. Any other exception propagates unchanged. Results 0
        /// and 2000 are accepted and every other code throws, so the caller gets an exception here
        /// instead of a code.
        /// </summary>
        public override void Create()
        {
            // The folder is resolved before the driver call so the error message can name it. It
            // is the directory of the running assembly, not the working directory.
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string filePath = Directory.GetParent(currentAssembly.Location).FullName;
            int resultCode = 0;
            try
            {
                resultCode = PiritLib.CommandStart();
            }
            catch (DllNotFoundException)
            {
                throw new Exception(String.Format("Ошибка. Не удалось загрузить библиотеку PiritLib.dll, \r\nнеобходимую для работы с ККМ VIKI Print. Попробуйте \r\nудалить папку '{0}' и перезапустить СБИС Плагин", filePath));
            }
            switch (resultCode)
            {
                case 0:
                    {
                        // результат выполнения успешный
                        break;
                    }
                case 2000:
                    {
                        // при отключении принтер может отдавать в ответ на вызов CommandStart ошибку 2000.
                        break;
                    }
                default:
                    {
                        throw new Exception("Функция 'Начало работы' у ККМ VIKI \r\nPrint завершилась с ошибкой. Продолжение \r\nработы с ККМ невозможно");
                    }
            }
        }

        /// <summary>
        /// Nothing is freed here; the serial port is closed separately by SwitchOff.
        /// </summary>
        public override void Release()
        {
            // do nothing
        }
        #endregion Методы IKkm

        #region Дополнительные методы

        #region Оболочки для драйвера


        /// <summary>
        /// Opens the port at BaudRate.DefaultRate, ignoring CurrentBaudRate, then reads the status
        /// flags. It runs the start command only when the register reports that start has not been
        /// called yet. The first failing code is returned; on success the result is ERR_OK from the
        /// last step performed.
        /// </summary>
        protected override int SwitchOn(int port)
        {
            int resultCode = PiritLib.OpenPort(port, BaudRate.DefaultRate);

            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            StatusFlags flags;
            resultCode = PiritLib.GetStatusFlags(out flags);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }



            bool beginIsNotCalled = PiritLib.CheckCurrentStatus(flags.Current, CurrentStatus.BeginnigOfWorkNotCalled);
            // проверяем, если нужно выполняем команду "Начало работы"
            if (beginIsNotCalled)
            {
                resultCode = PiritLib.CommandStart();
                if (resultCode != (int)ErrCode.ERR_OK)
                {
                    return resultCode;
                }
            }
            return resultCode;
        }

        public override int SwitchOff()
        {
            return PiritLib.ClosePort();
        }

        /// <summary>
        /// The password is row 0 of the PasswordTable settings table. SetPassword writes the same
        /// cell, so GetPassword reads back what SetPassword wrote.
        /// </summary>
        protected override int GetPassword(out string password)
        {
            return PiritLib.ReadSettingsTable(
                PasswordTable,
                0,
                out password);
        }

        protected override int SetPassword(string password)
        {
            return PiritLib.WriteSettingsTable(
                PasswordTable,
                0,
                password);
        }

        protected override int Beep()
        {
            return PiritLib.libBeep(500);
        }

        protected override int Cut()
        {
            return PiritLib.libCutDocument();
        }

        /// <summary>
        /// For SalaryPaymentMethod the register gets a service document headed by a printed title
        /// instead of a fiscal sale or return, and orderNum is used only in that title. Every other
        /// method opens a Sale or Return document chosen by isReturn, with the fixed cashier "01",
        /// and ignores orderNum.
        /// </summary>
        protected override int OpenCheck(int paymentMethod, int orderNum, bool isReturn)
        {
            if (paymentMethod == SalaryPaymentMethod)
            {
                return SalaryOpenBill(orderNum, isReturn);
            }

            DocumentType checkType = isReturn ? DocumentType.Return : DocumentType.Sale;
            return PiritLib.OpenDocument(
                checkType,
                "01"); // ккм не поддерживает несколько кассиров
        }

        /// <summary>
        /// Adds one item to the open document. The sign of amount is dropped because the document
        /// type chosen in OpenCheck already tells a sale from a return. The name keeps at most its
        /// first 72 characters on both paths. On the salary path nothing is registered fiscally;
        /// the item is printed as a text line followed by its discount or markup.
        /// </summary>
        protected override int SaleReturn(string name, double amount, decimal price, decimal discount, int discountType, int paymentMethod)
        {
            int resultCode = 0;

            double absAmount = Math.Abs(amount);

            string reportItemName = 72 <= name.Length ? name.Substring(0, 72) : name;
            if (paymentMethod == SalaryPaymentMethod)
            {
                return PrintPosition(reportItemName, absAmount, price, discount, discountType);
            }

            // The position must be added successfully before any discount or markup is sent, since
            // those follow the position just added. A failure here returns without touching
            // discounts.
            resultCode = PiritLib.AddPosition(reportItemName,
                absAmount,
                price);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            decimal absDiscount = Math.Abs(discount);
            // A zero discount ends the call after the position and returns AddPosition's ERR_OK.
            if (absDiscount == 0.0m)
            {
                // не начисляем скидки-наценки
                return resultCode;
            }

            // The sign of discount picks the operation: negative means a discount, positive a
            // markup. Both send the absolute value with the caller's discountType and an empty
            // name, so -5 becomes AddDiscount(discountType, "", 5).
            if (discount < 0.0m)
            {
                // делим по типу скидки
                resultCode = PiritLib.AddDiscount(discountType, "", absDiscount);
            }
            else
            {
                // делим по типу наценки
                resultCode = PiritLib.AddMargin(discountType, "", absDiscount);
            }

            return resultCode;
        }

        /// <summary>
        /// Finishes a receipt in a fixed order: subtotal, a whole-receipt discount or markup for
        /// sale documents, a second subtotal, payment, close, then reading back the document
        /// number. Each step runs only if the previous one succeeded. The salary path skips all of
        /// this and closes its service document through SalaryCloseBill with the absolute sum.
        /// </summary>
        protected override int CloseCheck(int paymentMethod, decimal cash, decimal sum, decimal discount, int discountType, JsonArray addInfo)
        {
            int resultCode = 0;

            if (paymentMethod == SalaryPaymentMethod)
            {
                return SalaryCloseBill(Math.Abs(sum), discount, discountType, addInfo);
            }

            // The status flags are read after this subtotal. They decide below whether the
            // document is a sale, which gets the adjustment, or a return, whose payment is forced
            // to the receipt sum.
            resultCode = PiritLib.libSubTotal();
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            StatusFlags flags;
            resultCode = PiritLib.GetStatusFlags(out flags);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // Only sale documents get the whole-receipt adjustment; for a return the discount
            // argument is ignored.
            if (PiritLib.CheckDocumentType(DocumentType.Sale, flags.DocumentStatus))
            {
                // скидка или наценка на весь чек
                decimal absDiscount = Math.Abs(discount);

                // скидка не может превышать сумму по документу
                JsonObject countersOfCurrentDoc;
                // The receipt sum comes from the driver's counters as the "sum_receipt" value. It
                // must be a JsonString for the cast, and it is parsed with the invariant culture,
                // so a dot is the decimal separator.
                resultCode = PiritLib.CountersOfCurrentDoc(out countersOfCurrentDoc);
                if (resultCode != (int)ErrCode.ERR_OK)
                {
                    return resultCode;
                }
                JsonString sumReceiptJString = (JsonString)countersOfCurrentDoc["sum_receipt"];
                CultureInfo provider = CultureInfo.InvariantCulture;
                decimal sumReceiptdecimal = Decimal.Parse(sumReceiptJString.Value, provider);
                // A discount in money (types 1 and 3) is capped at the current receipt sum, and cash
                // is set to 0. For example, a discount of 150 on a 120 receipt becomes 120, and the
                // receipt is closed with no cash payment when the method is cash (0). Percentages
                // (types 0 and 2) and markups are not capped.
                if (discount < 0.0m && discountType != 0x00 && discountType != 0x02 && absDiscount > sumReceiptdecimal)
                {
                    absDiscount = sumReceiptdecimal;
                    cash = 0.0m;
                }

                // When discount is exactly zero neither branch runs. resultCode then stays ERR_OK
                // from the counters read, and closing continues with no adjustment.
                if (discount < 0.0m)
                {
                    // делим по типу скидки
                    resultCode = PiritLib.AddDiscount(discountType, "", absDiscount);
                } else if (discount > 0.0m)
                {
                    // делим по типу наценки
                    resultCode = PiritLib.AddMargin(discountType, "", absDiscount);
                }

                if (resultCode != (int)ErrCode.ERR_OK)
                {
                    return resultCode;
                }
            }

            // The subtotal is taken again after any adjustment, so it is the last operation before
            // the payment.
            resultCode = PiritLib.libSubTotal();
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            string addInfoString = "";
            
            // Only the first addInfo element is used here, joined as "head: content" and passed
            // with the payment; later elements are dropped. An empty array gives an empty string.
            // addInfo must not be null, because Count is read unconditionally. Values are taken
            // with ToString(), whereas the salary path reads JsonString.Value.
            if (addInfo.Count != 0)
            {
                JsonObject addInfoElement = (JsonObject)addInfo[0];
                string addInfoHead = addInfoElement["head"].ToString();
                string addInfoContent = addInfoElement["content"].ToString();
                addInfoString = addInfoHead + ": " + addInfoContent;
            }

            // For any non-cash method, and for every return, cash is replaced by the receipt sum
            // from the counters, so the payment equals the document total. For example, a card
            // sale of 350.00 pays 350.00 whatever cash was passed. Only a cash sale (method 0)
            // keeps the caller's amount.
            if ((paymentMethod != 0) ||
                 PiritLib.CheckDocumentType(DocumentType.Return, flags.DocumentStatus))
            {
                // вносим оплату, равную сумме по документу
                JsonObject countersOfPaymentDoc;
                resultCode = PiritLib.CountersOfCurrentDoc(out countersOfPaymentDoc);
                if (resultCode != (int)ErrCode.ERR_OK)
                {
                    return resultCode;
                }
                JsonString paymentSumReceiptJString = (JsonString)countersOfPaymentDoc["sum_receipt"];
                CultureInfo paymentProvider = CultureInfo.InvariantCulture;
                cash = Decimal.Parse(paymentSumReceiptJString.Value, paymentProvider);
                
            }

            resultCode = PiritLib.AddPayment(paymentMethod, cash, addInfoString);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            resultCode = PiritLib.CloseDocument();
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // запоминаем номер только что пробитого документа
            int docNum;
            // The register reports the next document number, so the receipt just closed is one
            // less: if 128 comes back, check_number becomes 127. A failure here returns an error
            // even though the receipt is already closed.
            resultCode = PiritLib.GetNextDocNumber(out docNum);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }
            --docNum;
            InOut["check_number"] = (JsonNumber)(docNum); // возвращаем номер чека
            
            // отрезка
            if (ToCut)
            {
                return PiritLib.libCutDocument();
            }
            return resultCode;
        }

        /// <summary>
        /// Prints a slip inside a service document. It shows the centred organisation name and
        /// three two-column lines with INN/KPP, register and session numbers, check number and
        /// device date. Then come a QR code of url, url as text and qdsStr, each block followed by
        /// scrollPaper. The register number, session number and date are read before the document
        /// is opened, so a failed read leaves no document open. The first failing code is returned.
        /// </summary>
        protected override int PrintEgaisBill(string orgName, string inn, string kpp, int checkNumber, string url, string qdsStr)
        {
            int resultCode = (int)ErrCode.ERR_OK;
            const int chequeWidth = 41;
            const int linesCount = 3;

            int logicEcrNum;
            int sessionNumber;
            string format;
            string value;
            string[] leftValues = new string[linesCount];
            string[] rightValues = new string[linesCount];

            resultCode = PiritLib.GetLogicNumber(out logicEcrNum);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            resultCode = PiritLib.GetSessionNumber(out sessionNumber);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            DateTime dateTime;
            resultCode = GetDateTime(out dateTime);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // открываем служебный документ
            resultCode = PiritLib.OpenDocument(DocumentType.Service, "01");
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // печатаем наименование организации по центру
            if (chequeWidth - orgName.Length > 0)
            {
                // Centring puts (41 - length) / 2 spaces, rounded down, on each side: a
                // 20-character name gets 10 spaces each side, 40 characters in all. A name of 41
                // or more characters is printed without padding and is not shortened.
                int numberOfDecorSymsInEachBlock = (chequeWidth - orgName.Length) / 2;
                format = "{1}{0}{1}";
                bool flag = numberOfDecorSymsInEachBlock > 0;
                string decoration = flag ? new string(' ', numberOfDecorSymsInEachBlock) : string.Empty;
                value = string.Format(format, orgName, decoration);
                resultCode = PiritLib.PrintString(value, FontAttrs.Font10x20Bold);
            }
            else
            {
                resultCode = PiritLib.PrintString(orgName, FontAttrs.Font10x20Bold);
            }
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // печатаем информацию
            format = "{0,-18}{1,20}";
            // Each line left-aligns the first value in 18 columns and right-aligns the second in
            // 20, 38 characters in all; longer values widen the line instead of being cut. The
            // date comes from the register clock via GetDateTime.
            leftValues[0] = String.Format("ИНН: {0}", inn);
            rightValues[0] = String.Format("КПП: {0}", kpp);
            leftValues[1] = String.Format("КАССА: {0}", logicEcrNum);
            rightValues[1] = String.Format("СМЕНА: {0}", sessionNumber);
            leftValues[2] = String.Format("ЧЕК: {0}", checkNumber);
            rightValues[2] = String.Format("ДАТА: {0:dd.MM.yyyy HH:mm}", dateTime);

            for (int i = 0; i < linesCount; ++i)
            {
                value = String.Format(format, leftValues[i], rightValues[i]);
                resultCode = PiritLib.PrintString(value, FontAttrs.Font10x20Bold);
                if (resultCode != (int)ErrCode.ERR_OK)
                {
                    return resultCode;
                }
            }

            // печатаем строку-разделитель
            resultCode = PiritLib.scrollPaper();
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // печатаем URL QR код (5 шагов по вертикали и горизонтали)
            resultCode = PiritLib.PrintBarCode(LinBarCodeTextPos.NoText, 5, 5, BarCodeType.QrCode, url);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // печатаем строку-разделитель
            resultCode = PiritLib.scrollPaper();
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // печатаем URL
            resultCode = PiritLib.PrintLongString(url);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // печатаем строку-разделитель
            resultCode = PiritLib.scrollPaper();
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // печатаем QDS
            resultCode = PiritLib.PrintLongString(qdsStr);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // печатаем строку-разделитель
            resultCode = PiritLib.scrollPaper();
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // закрываем документ
            return PiritLib.CloseDocument();
        }
        /// <summary>
        /// Cancels the open document. A result of 1 is handed to Error_0x1_Restore with
        /// CloseDocumentCommand, which closes the document, and that close's code is returned with
        /// no cut. Other failures are returned as they are; after a successful cancel the optional
        /// cut follows.
        /// </summary>
        protected override int CancelCheck()
        {
            int resultCode = PiritLib.libCancelDocument();
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                if (resultCode == 1)
                {
                    return Error_0x1_Restore(CloseDocumentCommand);
                }
                return resultCode;
            }

            // отрезка
            if (ToCut)
            {
                return PiritLib.libCutDocument();
            }
            return resultCode;
        }

        /// <summary>
        /// Deposits sum as an Income document holding one CashInOut line with a fixed caption, then
        /// closes it and cuts if ToCut is set. CashOutcome below runs the same sequence with an
        /// OutCome document. Both return the first failing code.
        /// </summary>
        protected override int CashIncome(decimal sum)
        {
            int resultCode = PiritLib.OpenDocument(DocumentType.Income, "01");
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            resultCode = PiritLib.CashInOut("ОСТАЛЬНЫХ НА СУММУ", sum);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            resultCode = PiritLib.CloseDocument();
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // отрезка
            if (ToCut)
            {
                return PiritLib.libCutDocument();
            }
            return resultCode;
        }

        protected override int CashOutcome(decimal sum)
        {
            int resultCode = PiritLib.OpenDocument(DocumentType.OutCome, "01");
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            resultCode = PiritLib.CashInOut("ОСТАЛЬНЫХ НА СУММУ", sum);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            resultCode = PiritLib.CloseDocument();
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // отрезка
            if (ToCut)
            {
                return PiritLib.libCutDocument();
            }
            return resultCode;
        }

        /// <summary>
        /// Type 1 prints a Z report and then issues the start command again, whose code becomes the
        /// result. Type 2 prints an X report. Any other type returns 1000005 at once without
        /// talking to the register. Both reports use cashier "01" and end with the optional cut.
        /// </summary>
        protected override int PrintReport(int type)
        {
            int resultCode = 0;
            switch (type)
            {
                // Z
                case 1:
                    {
                        resultCode = PiritLib.PrintZReport("01");
                        if (resultCode != (int)ErrCode.ERR_OK)
                        {
                            return resultCode;
                        }

                        // после Z-отчёта повторно выполняем команду "Начало работы"
                        resultCode = PiritLib.CommandStart();
                        break;
                    }

                // X
                case 2:
                    {
                        resultCode = PiritLib.PrintXReport("01");
                        break;
                    }
                default:
                    {
                        return 1000005;
                    }

            }

            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // отрезка
            if (ToCut)
            {
                return PiritLib.libCutDocument();
            }
            return resultCode;
        }

        /// <summary>
        /// Serial number, registration number and INN come from the same GetKKTInfo call and differ
        /// only in the selector passed (1, 4 and 3). SalaryCloseBill reuses all three.
        /// </summary>
        protected override int GetSerialNumber(out string serialNumber)
        {
            return PiritLib.GetKKTInfo(
                1,
                out serialNumber);
        }

        protected override int GetRegNumber(out string regNumber)
        {
            return PiritLib.GetKKTInfo(
                4,
                out regNumber);
        }

        protected override int GetInn(out string inn)
        {
            return PiritLib.GetKKTInfo(
                3,
                out inn);
        }

        protected override int GetSum(out decimal sum)
        {
            return PiritLib.GetSum(out sum);
        }

        /// <summary>
        /// Reads rows 0 to 15 of PaymentNamesTable in order into a new array. On the first failure
        /// it returns that code, and the rows read so far are already in paymentKinds, so the array
        /// can be shorter than 16.
        /// </summary>
        protected override int GetPaymentKinds(out JsonArray paymentKinds)
        {
            int resultCode = 0;

            paymentKinds = new JsonArray();
            for (int i = 0; i < 16; ++i)
            {
                string pkNode;
                resultCode = PiritLib.ReadSettingsTable(
                    PaymentNamesTable,
                    i,
                    out pkNode);

                if (resultCode != (int)ErrCode.ERR_OK)
                {
                    return resultCode;
                }

                paymentKinds.Add(pkNode);
            }

            return resultCode;
        }

        /// <summary>
        /// Writes at most 15 names: element i goes to row i + 1, so row 0 is never written and
        /// elements after the fifteenth are ignored. A name that is empty or only whitespace is
        /// skipped, and its row keeps its old value. Each element read must be a JsonString or the
        /// cast throws. An empty array writes nothing and returns 0.
        /// </summary>
        protected override int SetPaymentKinds(JsonArray paymentKinds)
        {
            int resultCode = 0;

            int iterMax = paymentKinds.Count <= 15 ?
                paymentKinds.Count : 15;

            for (int i = 0; i < iterMax; ++i)
            {
                JsonString paymentKindElem = (JsonString)paymentKinds[i];

                if (paymentKindElem.Value.Trim() == String.Empty)
                {
                    continue;
                }

                resultCode = PiritLib.WriteSettingsTable(
                    PaymentNamesTable,
                    i + 1,
                    paymentKindElem.Value);

                if (resultCode != (int)ErrCode.ERR_OK)
                {
                    return resultCode;
                }
            }

            return resultCode;
        }

        protected override int GetDateTime(out DateTime dt)
        {
            return PiritLib.GetPiritDateTime(out dt);
        }

        protected override int SetDateTime(int day, int month, int year, int hour, int min, int sec)
        {
            return PiritLib.libSetPiritDateTime(day, month, year, hour, min, sec);
        }

        /// <summary>
        /// The query starts from CurrentBaudRate, which nothing in this class changes from
        /// BaudRate.DefaultRate.
        /// </summary>
        protected override int GetBaudRate(out int baudRate)
        {
            return PiritLib.GetSpeed(CurrentBaudRate, out baudRate);
        }

        /// <summary>
        /// Every call returns 1000016 without contacting the register, so the speed is never
        /// changed here.
        /// </summary>
        protected override int SetBaudRate(int newBaudRate)
        {
            return 1000016;
        }

        /// <summary>
        /// Returns 0 without querying the device when ToCut is off. Otherwise bit 1 (value 2) of
        /// the print parameters decides the type: clear gives 1, set gives 2. For example,
        /// parameters 6 have the bit set and give 2, while parameters 5 give 1.
        /// </summary>
        protected override int GetCuttingType(out int cuttingType)
        {
            int resultCode = 0;

            if (!ToCut)
            {
                // отрезка отключена
                cuttingType = 0;
                return 0;
            }

            int pdSettings;
            resultCode = PiritLib.GetParamsOfPD(out pdSettings);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                cuttingType = 0;
                return resultCode;
            }

            // тип отрезки задается первым битом параметров
            if (((pdSettings & 2) >> 1) == 0)
            {
                cuttingType = 1;
            }
            else
            {
                cuttingType = 2;
            }
            return resultCode;
        }

        /// <summary>
        /// ToCut is updated first, and any non-zero argument enables cutting, so it changes even if
        /// the device calls below fail. Type 2 sets bit 1 of the print parameters. Any other value
        /// masks them with 253, which clears bit 1 and every bit above bit 7. For example,
        /// parameters 7 become 5 for types 0 and 1 and stay 7 for type 2. The result is written as
        /// a decimal string to row 0 of PrintSettingsTable.
        /// </summary>
        protected override int SetCuttingType(int newCuttingType)
        {
            int resultCode = 0;

            ToCut = (newCuttingType != 0);

            int pdSettings;
            resultCode = PiritLib.GetParamsOfPD(out pdSettings);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return 0;
            }

            if (newCuttingType == 2)
            {
                pdSettings |= 2;
            }
            else
            {
                pdSettings &= 253;
            }

            return PiritLib.WriteSettingsTable(
                PrintSettingsTable,
                0,
                pdSettings.ToString());
        }

        /// <summary>
        /// isFiscal is null when the flags cannot be read; otherwise it is true exactly when the
        /// NonFiscalMode bit is absent.
        /// </summary>
        protected override int IsFiscalMode(out bool? isFiscal)
        {
            StatusFlags currFlags;
            int resultCode = PiritLib.GetStatusFlags(out currFlags);

            isFiscal = resultCode == (int)ErrCode.ERR_OK
                ? !PiritLib.CheckCurrentStatus(currFlags.Current, CurrentStatus.NonFiscalMode)
                : (bool?)null;

            return resultCode;
        }

        /// <summary>
        /// Both flags come from a single status read. An open session within 24 hours is described
        /// as "Смена открыта, 24 часа не превышены". If the read fails, both flags are null and a
        /// fixed message goes back with the error code.
        /// </summary>
        protected override int GetSessionState(out bool? sessionOpen, out bool? runOut24Hours, out string description)
        {
            StatusFlags currFlags;
            int resultCode = PiritLib.GetStatusFlags(out currFlags);

            if (resultCode != (int)ErrCode.ERR_OK)
            {
                sessionOpen = (bool?)null;
                runOut24Hours = (bool?)null;
                description = "Не удалось определить статус смены";
                return resultCode;
            }

            bool isSessionOpen = PiritLib.CheckCurrentStatus(currFlags.Current, CurrentStatus.SessionIsOpen);
            bool is24RunOut = PiritLib.CheckCurrentStatus(currFlags.Current, CurrentStatus.SessionIsOutOf24);

            sessionOpen = isSessionOpen;
            runOut24Hours = is24RunOut;

            description = String.Format("Смена {0}, 24 часа {1}превышены", isSessionOpen ? "открыта" : "закрыта", is24RunOut ? "" : "не ");

            return resultCode;
        }

        /// <summary>
        /// Any fatal flag blocks opening. The FatalStatus values are tried in the ascending order
        /// Enum.GetValues yields, and the first one set supplies the reason. A fatal word matching
        /// none of them gives a generic text. With no fatal flags, the six listed current-status
        /// conditions are checked in the listed order, and the first one present is reported.
        /// canOpen is true, with a null reason, only when none apply.
        /// </summary>
        protected override int CanOpenDocument(out bool? canOpen, out string reason)
        {
            StatusFlags currFlags;
            int resultCode = PiritLib.GetStatusFlags(out currFlags);

            if (resultCode != (int)ErrCode.ERR_OK)
            {
                canOpen = (bool?)null;
                reason = "Не удалось определить статус ККТ";
                return resultCode;
            }

            if ((int)currFlags.Fatal != 0)
            {
                canOpen = false;
                foreach (object key in Enum.GetValues(typeof(FatalStatus)))
                {
                    FatalStatus currStruct = (FatalStatus)key;
                    if (PiritLib.CheckFatalStatus(currFlags.Fatal, currStruct))
                    {
                        reason = PiritLib.FatalStatusDescription(currStruct);
                        return resultCode;
                    }
                }
                reason = "Неизвестный фатальный статус ККТ. Открытие документа невозможно";
                return resultCode;
            }

            CurrentStatus[] importantCurrStatusList = 
            {
                CurrentStatus.BeginnigOfWorkNotCalled,
                CurrentStatus.NonFiscalMode,
                CurrentStatus.SessionIsOutOf24,
                CurrentStatus.ECTP_ArchiveClosed,
                CurrentStatus.ECTP_IsNotActivated,
                CurrentStatus.IncorrectPasswordToFM
            };

            foreach (CurrentStatus currStruct in importantCurrStatusList)
            {
                if (PiritLib.CheckCurrentStatus(currFlags.Current, currStruct))
                {
                    canOpen = false;
                    reason = PiritLib.CurrentStatusDescription(currStruct);
                    return resultCode;
                }
            }
            
            canOpen = true;
            reason = null;
            return resultCode;
        }

        /// <summary>
        /// The connection counts as working when the status flags can be read; the flags themselves
        /// are discarded.
        /// </summary>
        protected override int CheckConnection()
        {
            StatusFlags currFlags;
            return PiritLib.GetStatusFlags(out currFlags);
        }

        protected override int OpenCashBox()
        {
            return PiritLib.libOpenCashDrawer(150);
        }

        protected override string GetErrorDescription(int errCode)
        {
            return PiritLib.DriverErrorDescription(errCode);
        }

        #endregion Оболочки для драйвера
        #region Частные случаи

        /// <summary>
        /// Функция задает режим оплат на несколько счетов (один из них контролируемый) и открывает чек на продажу/возврат.
        /// </summary>
        /// <param name="orderNum">Номер чека</param>
        /// <param name="isReturn">Чек на продажу или возврат</param>
        /// <returns>Код ошибки</returns>
        private int SalaryOpenBill(int orderNum, bool isReturn)
        {
            int resultCode = (int)ErrCode.ERR_OK;
            const int numOfChars = 41;

            // Явным образом открываем служебный документ
            resultCode = PiritLib.OpenDocument(DocumentType.Service, "01");
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            string operation = isReturn ? "ВОЗВРАТ" : "ПРОДАЖУ";
            string receiptType = String.Format("КАССОВЫЙ ЧЕК НА {0} №{1}", operation, orderNum);
            // The title is centred in 41 characters by putting (41 - length) / 2 spaces on each
            // side. "КАССОВЫЙ ЧЕК НА ПРОДАЖУ №5" has 26 characters, so it gets 7 spaces each side,
            // 40 in all. A title of 41 or more characters is printed unchanged.
            if (receiptType.Length < numOfChars)
            {
                string formatValue = "{0}" + receiptType + "{1}";
                bool numberOfDecorSymsInEachBlock = ((numOfChars - receiptType.Length) / 2) > 0;
                string decoration = numberOfDecorSymsInEachBlock ? new String(' ', (numOfChars - receiptType.Length) / 2) : string.Empty;
                receiptType = String.Format(formatValue, decoration, decoration);
            }

            // печатаем тип чека
            return PiritLib.PrintString(receiptType, FontAttrs.Font10x20Bold);
        }

        /// <summary>
        /// Печать операции в чеке.
        /// </summary>
        /// <param name="name">Наименование операции</param>
        /// <param name="absAmount">Абсолютная сумма позиции - всегда больше нуля</param>
        /// <param name="price">Стоимость за единицу товара</param>
        /// <param name="addition">Скидка или наценка на позицию</param>
        /// <param name="additionType">Тип скидки. 0 - проценты. 1 - фиксированная сумма</param>
        /// <returns>Код ошибки</returns>
        private int PrintPosition(string name, double absAmount, decimal price, decimal addition, int additionType)
        {
            int resultCode = 0;

            const int AmbiguousBorderNumOfChars = 15;

            // формируем строки
            string nameText;
            // The line has a 17-column name field, with the name cut to 15 characters, then "price
            // *quantity" in 15 columns and "=total" in 9, 41 characters in all. For example, price
            // 12.50 and quantity 2 give "12.50 *2.000" and "=25.00", with the decimal separator of
            // the current culture.
            if (name.Length > AmbiguousBorderNumOfChars)
            {
                nameText = name.Substring(0, AmbiguousBorderNumOfChars);
            }
            else
            {
                nameText = name;
            }
            string valueText1 = String.Format("{0:F2} *{1:F3}", price, absAmount);
            string valueText2 = String.Format("={0:F2}", (double)price * absAmount);

            // формируем и печатаем строку
            string formatted_string = String.Format("{0,-17}{1,-15}{2,9}", nameText, valueText1, valueText2);
            resultCode = PiritLib.PrintString(formatted_string, FontAttrs.Font10x20Bold);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // The adjustment line is computed from the decimal product of quantity and price,
            // while the printed total above comes from a double product.
            return PrintDiscoutOrMargin((decimal)absAmount * price, addition, additionType);
        }

        /// <summary>
        /// Печатает подытог и стоимость и закрывает чек для операции "Контроль выплаты (зарплаты)"
        /// </summary>
        /// <param name="sum">Сумма чека</param>
        /// <param name="addition">Скидка или наценка на позицию</param>
        /// <param name="additionType">Тип скидки. 0 - проценты. 1 - фиксированная сумма</param>
        /// <returns>Код ошибки</returns>
        private int SalaryCloseBill(decimal sum, decimal addition, int additionType, JsonArray addInfo)
        {
            int resultCode = (int)ErrCode.ERR_OK;

            // печатаем подытог
            string valueFormatText = "={0:F2}";
            string formatText = "{0,-17}{1,-15}{2,9}";
            string valueText = String.Format(valueFormatText, sum);
            // ИТОГО sits in the middle column, with the absolute sum from CloseCheck on the right,
            // such as "=200.00".
            string totalText = String.Format(formatText, "", "ИТОГО", valueText);
            resultCode = PiritLib.PrintString(totalText, FontAttrs.Font10x20Bold);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // The adjustment line goes between ИТОГО and ИТОГО К ОПЛАТЕ; a zero addition prints
            // nothing there.
            resultCode = PrintDiscoutOrMargin(sum, addition, additionType);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // Печатаем итог со скидкой или наценкой
            if (addition != 0.0m)
            {
                // addition keeps its sign, so a discount lowers the total. Sum 200 with -10 as a
                // percentage (type 0) gives 200 + 200 × -10 / 100 = 180. With -15 of any other
                // type it gives 185. Only type 0 is a percentage here, while CloseCheck's fiscal
                // path also treats type 2 as one.
                if (additionType == 0)
                {
                    // в процентах
                    sum = sum + sum * addition / 100;
                }
                else
                {
                    // в валюте
                    sum = sum + addition;
                }
            }
            valueText = String.Format(valueFormatText, sum);
            string costText = String.Format(formatText, "", "ИТОГО К ОПЛАТЕ", valueText);
            resultCode = PiritLib.PrintString(costText, FontAttrs.Font10x20Bold);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // печатаем дополнительную информацию
            for (int elemNum = 0; elemNum < addInfo.Count; ++elemNum)
            {
                // Every addInfo element is printed as "head: content". Each must be a JsonObject
                // whose head and content are JsonString values, or the casts throw.
                JsonObject curObject = (JsonObject)addInfo[elemNum];

                JsonString currHead = (JsonString)curObject["head"];
                string currHeadValue = currHead.Value;

                currHead = (JsonString)curObject["content"];
                string currHeadContent = currHead.Value;

                resultCode = PiritLib.PrintString(currHeadValue + ": " + currHeadContent, FontAttrs.Font10x20Bold);
                if (resultCode != (int)ErrCode.ERR_OK)
                {
                    return resultCode;
                }
            }

            // печатаем по какой причине была сделана выплата (зарплата)
            string paymentType;
            resultCode = PiritLib.ReadSettingsTable( // читаем из памяти одно из 16 описаний вида оплаты
            PaymentNamesTable,
            1,
            out paymentType);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            // Row 1 of the payment names table labels this line. valueText still holds the
            // adjusted total, so the line repeats the amount of ИТОГО К ОПЛАТЕ.
            string paymentText = String.Format(formatText, "", paymentType, valueText);
            resultCode = PiritLib.PrintString(paymentText, FontAttrs.Font10x20Bold);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            /* Печатаем спецсимволы */
            // заранее узнаем необходимые данные за документом
            string eklzNumber;
            // All register data for the footer is collected before any footer line is printed, so
            // a failed read stops before the footer starts.
            resultCode = PiritLib.GetECTP_Number(out eklzNumber);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            string serialNumber;
            resultCode = GetSerialNumber(out serialNumber);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            string regNumber;
            resultCode = GetRegNumber(out regNumber);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            string inn;
            resultCode = GetInn(out inn);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            int logicEcrNum;
            resultCode = PiritLib.GetLogicNumber(out logicEcrNum);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            int sessionNumber;
            resultCode = PiritLib.GetSessionNumber(out sessionNumber);
            if (resultCode != (int)ErrCode.ERR_OK)
            {
                return resultCode;
            }

            ExtractOrderNum(addInfo);

            // печатаем специальные символы
            int paramsCount = 4;
            string[] firstParams = new string[paramsCount];

            // In the footer, the serial number is left-aligned in 19 columns and the ECTP number
            // right-aligned in 10. The register number is padded to four digits, so register 7
            // prints "КАССА:0007 ОТД.01".
            firstParams[0] = String.Format("ЗВД.№{0,-19}ЭКЛЗ: {1,10}", serialNumber, eklzNumber);
            firstParams[1] = String.Format("РЕГ.№{0}", regNumber);
            firstParams[2] = String.Format("ИНН:{0:-13}01 Кассир 01", inn);
            firstParams[3] = String.Format("КАССА:{0:D4} ОТД.01", logicEcrNum);

            for (int i = 0; i < firstParams.Length; ++i)
            {
                resultCode = PiritLib.PrintString(firstParams[i], FontAttrs.Font10x20Bold);
                if (resultCode != (int)ErrCode.ERR_OK)
                {
                    return resultCode;
                }
            }

            // закрываем документ
            return PiritLib.CloseDocument();
        }

        /// <summary>
        /// Печатает чек со скидкой и печатает надпись в зависимости от типа наценки или скидки
        /// </summary>
        /// <param name="sum">Сумма чека</param>
        /// <param name="addition">Скидка или наценка на позицию</param>
        /// <param name="additionType">Тип скидки. 0 - проценты. 1 - фиксированная сумма</param>
        /// <returns>Код ошибки</returns>
        private int PrintDiscoutOrMargin(decimal sum, decimal addition, int additionType)
        {
            // печтаем скидку-наценку
            string headText;
            // Builds one line in the same 17/15/9 layout. For a percentage (type 0) the middle
            // shows the signed rate and the right the money it represents: sum 200 with -10 prints
            // "-10.00%" and "=20.00-". For any other type the middle reads НА СУММУ and the right
            // shows the amount with the sign after it. A zero addition prints nothing and returns
            // ERR_OK.
            string formatText1 = "{0,-17}{1,-15}{2,9}";
            string valueText;
            string valueText2;

            decimal absAddition = Math.Abs(addition);

            if (absAddition != 0.0m)
            {
                headText = addition < 0.0m ? "СКИДКА" : "НАЦЕНКА";
                string sign = addition < 0.0m ? "-" : "+";
                if (additionType == 0)
                {
                    // в процентах
                    valueText = String.Format("{1}{0:F2}%", absAddition, sign);
                    decimal summ = sum * absAddition / 100;
                    valueText2 = String.Format("={0:F2}{1}", summ, sign);
                }
                else
                {
                    // в валюте
                    valueText = "НА СУММУ";
                    valueText2 = String.Format("={0:F2}{1}", absAddition, sign);
                }
                string formattedString = String.Format(formatText1, headText, valueText, valueText2);
                return PiritLib.PrintString(formattedString, FontAttrs.Font10x20Bold);
            }

            return (int)ErrCode.ERR_OK;
        }

        /// <summary>
        /// Проверяет команду, вызвавшую ошибку 0x1, и при необходимости закрывает документ
        /// </summary>
        /// <param name="hexCommand">Код команды, вызвавшей ошибку</param>
        /// <returns></returns>
        private int Error_0x1_Restore(int hexCommand)
        {
            // Only CloseDocumentCommand triggers recovery, which closes the document and returns
            // that close's code. Any other command returns ERR_OK with nothing done.
            if (hexCommand == CloseDocumentCommand)
            {
                // закрываем документ
                return PiritLib.CloseDocument();
            }
            return (int)ErrCode.ERR_OK;
        }

        #endregion

        #endregion Дополнительные методы
    }
}
