/*
 * Drives a cash register through a COM driver object held in DrvFR1, mapping each base-class
 * operation onto driver calls. The driver works like a set of registers: each step first sets
 * properties such as TableNumber, RowNumber, FieldNumber, Summ1 or StringForPrinting, then calls a
 * method that returns an int result code, which is passed up unchanged when it is not
 * ErrorProvider.OK. Create must run before any other member, and Release frees the COM object at
 * the end. A fiscal sale flows OpenCheck, then SaleReturn for each item, then CloseCheck.
 * OpenCheck may clear table 1 row 1 field 6 and CloseCheck sets it back to 1. Payment method 1
 * takes a separate text-only path: SalaryOpenBill, PrintPosition and SalaryCloseBill print plain
 * lines and finish with CloseNonFiscalBill instead of registering anything.
 */
using Json;
using System;
using System.Collections.Generic;
using DrvFRLib;
using Plugin.DeviceService.DevicesImpl;
using System.Runtime.InteropServices;
using System.Globalization;

namespace Plugin.DeviceService.DevicesImpl.Kkm
{
    /// <summary>
    /// Реализация протокола работы с ККМ - Штрих
    /// </summary>
    class Shtrikh : IKkm
    {
        /// <summary>
        /// Драйвер ККМ
        /// </summary>
        private IDrvFR47 DrvFR1;

        /// <summary>
        /// Ctor.
        /// </summary>
        public Shtrikh() : base()
        {
        }

        /// <inheritdoc/>
        public override void Create()
        {
            // Creation errors become exceptions with user-facing messages. A COMException comes
            // from creating the object, and an InvalidCastException means the created object is
            // not a DrvFR.
            try
            {
                // A .NET class named by the driver's ProgId stands in for the COM object where
                // there is no COM (Mono); otherwise the driver is created by CLSID.
                Type type = Type.GetType("AddIn.DrvFR, DrvFR") ?? Type.GetTypeFromCLSID(new Guid("E187099F-8C5C-4723-8866-D8DBB6353ADE"));
                // The cast to DrvFR is what raises InvalidCastException when the object found does
                // not implement that type; the result is then stored through the IDrvFR47
                // interface.
                DrvFR1 = (DrvFR)Activator.CreateInstance(type);
            }
            catch (COMException e)
            {
                throw new Exception("Ошибка. Проверьте, что в вашей системе установлен \r\n" +
                    "драйвер ККМ 'Штрих-М' версии не ниже 4.6, перезапустите \r\n" +
                    "СБИС Плагин и обновите страницу");                    
            }
            catch (InvalidCastException e)
            {
                throw new Exception("Драйвер ККМ 'Штрих-М', установленный в вашей системе, не \r\n" + 
                    "поддерживается; установите драйвер версии не ниже 4.6, \r\n" + 
                    "перезапустите СБИС Плагин и обновите страницу");
            }
        }

        /// <inheritdoc/>
        public override void Release()
        {
            // DrvFR1 stays null when Create threw, so Release is then a no-op. After
            // FinalReleaseComObject the wrapper can no longer be used, so Create has to run again
            // before any further call.
            if (DrvFR1 != null)
            {
                Marshal.FinalReleaseComObject(DrvFR1);
            }
        }

        /// <inheritdoc/>
        protected override int SwitchOn(int port)
        {
            // For the ContinuePrint and CancelCheck commands the port is not opened and the table
            // is not written. SwitchOff skips the disconnect for the same two commands, so they
            // work on whatever connection is already in place. The cast requires kkm_command to be
            // a JSON string.
            if (((JsonString)InOut["kkm_command"]).Value == "ContinuePrint" || ((JsonString)InOut["kkm_command"]).Value == "CancelCheck")
            {
                return 0;
            }
            DrvFR1.ComNumber = port;
            DrvFR1.Timeout = 100;
            // A non-zero Connect result is returned at once, so the table write below only happens
            // on an open connection.
            int res = DrvFR1.Connect();
            if (res != 0)
            {
                return res;
            }
            // Отключаем вывод ошибок через диалоговое окно (например, при несовпадении дат)
            int oldPassword = DrvFR1.Password;
            // The table write needs the system administrator password. The operator password saved
            // just above is put back afterwards, so later commands run under it again.
            DrvFR1.Password = SysAdminPassword;
            DrvFR1.TableNumber = 1;
            DrvFR1.RowNumber = 1;
            DrvFR1.FieldNumber = 2;
            DrvFR1.ValueOfFieldInteger = 1;
            res = DrvFR1.WriteTable();
            // The password is restored even when WriteTable failed. That failure is then the
            // result of SwitchOn, although the port stays connected.
            DrvFR1.Password = oldPassword;
            return res;
        }

        /// <inheritdoc/>
        public override int SwitchOff()
        {
            if (((JsonString)InOut["kkm_command"]).Value == "ContinuePrint" || ((JsonString)InOut["kkm_command"]).Value == "CancelCheck")
            {
                return 0;
            }
            return DrvFR1.Disconnect();
        }

        /// <inheritdoc/>
        protected override int GetPassword(out string password)
        {
            // The driver keeps the password as an int, so it comes back as its decimal digits, for
            // example 30 gives "30".
            password = DrvFR1.Password.ToString();
            return 0;
        }

        /// <inheritdoc/>
        protected override int SetPassword(string password)
        {
            int pass = 0;
            try
            {
                // Only text that int.Parse accepts is stored. Any other text returns 1000006 and
                // leaves the driver password unchanged.
                pass = int.Parse(password);
            }
            catch (FormatException)
            {
                return 1000006;
            }
            DrvFR1.Password = pass;
            return ErrorProvider.OK;
        }

        /// <inheritdoc/>
        protected override int Beep()
        {
            return DrvFR1.Beep();
        }

        /// <inheritdoc/>
        protected override int Cut()
        {
            return DrvFR1.CutCheck();
        }

        /// <inheritdoc/>
        protected override int OpenCheck(int paymentMethod, int orderNum, bool isReturn)
        {
            // Payment method 1 does not open a fiscal document. It prints the text header of the
            // salary-style receipt instead, and SaleReturn and CloseCheck follow the same branch.
            if (paymentMethod == 1)
            {
                return SalaryOpenBill(orderNum, isReturn);
            }

            int res = ErrorProvider.OK;
            // Для того, чтобы не учитывались позиции в открытом чеке при закрытии чека без указания типа оплаты, в табл.1.ряд.1.поле 6("Cвойства режима слипа")
            // записываем 0, если там 1
            DrvFR1.TableNumber = 1;
            DrvFR1.FieldNumber = 6;
            DrvFR1.RowNumber = 1;
            // Field 6 is read first so that it is only written when it holds 1. For cash payment
            // (0) it is left as it is; CloseCheck writes 1 back after the check is closed.
            res = DrvFR1.ReadTable();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            int neededSlipMode = DrvFR1.ValueOfFieldInteger;
            // Example: field 6 holds 1 and the payment method is 2, so 0 is written. With payment
            // method 0, or when the field already holds 0, nothing is written.
            if (neededSlipMode == 1 && paymentMethod != 0)
            {
                DrvFR1.ValueOfFieldInteger = 0;
                res = DrvFR1.WriteTable();
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
            }
            // Устанавливаем тип чека
            if (isReturn)
            {
                // The check type must be set before OpenCheck, because the driver opens the
                // document with whatever type is set at that moment.
                DrvFR1.CheckType = 2;
            }
            else
            {
                DrvFR1.CheckType = 0;
            }
            return DrvFR1.OpenCheck();
        }

        /// <inheritdoc/>
        protected override int SaleReturn(string name, double amount, decimal price, decimal discount, int discountType, int paymentMethod)
        {
            int res = ErrorProvider.OK;
            // The sign of amount only chooses between sale and return below. The driver always
            // receives the absolute quantity, for example -2 registers a return of quantity 2.
            double absAmount = Math.Abs(amount);
            if (paymentMethod == 1)
            {
                // On the salary path the item is only printed as text with its absolute quantity,
                // and nothing is registered.
                return PrintPosition(name, absAmount, price, discount, discountType);
            }
            DrvFR1.Price = price;
            DrvFR1.Quantity = absAmount;
            // The name goes out as its own printed line or lines, split if longer than PrintWidth.
            // StringForPrinting is then cleared so the Sale or ReturnSale registration carries no
            // text of its own.
            res = PrintString(name);
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            DrvFR1.StringForPrinting = "";
            if (amount < 0)
            {
                res = DrvFR1.ReturnSale();
            }
            else
            {
                res = DrvFR1.Sale();
            }
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // A negative discount is a discount and a positive one is a markup (Charge). Zero
            // skips the whole adjustment, and Summ1 and the text are reset first so nothing from
            // the sale is carried into it.
            bool isDiscount = discount < 0;
            decimal absDiscount = Math.Abs(discount);
            DrvFR1.StringForPrinting = "";
            DrvFR1.Summ1 = 0.0M;
            if (absDiscount != 0)
            {
                // Any non-zero discountType is an amount per unit. Example: discount -5 with
                // quantity 2 sends Discount with Summ1 = 10. A discount larger than the unit price
                // returns 1000001; a markup has no such limit.
                if (discountType != 0)
                {
                    // Если это скидка, а не наценка, то разница не должна быть больше цены
                    if (isDiscount && absDiscount > price)
                    {
                        return 1000001;
                    }
                    // Per-unit amount multiplied by the absolute quantity, so the adjustment
                    // covers the whole line.
                    DrvFR1.Summ1 = absDiscount * (decimal)absAmount;
                }
                else
                {
                    // Если это скидка, то она должна быть меньше 100%
                    if (isDiscount && absDiscount > 100M)
                    {
                        // Only values above 100 are rejected here, so a discount of exactly 100
                        // percent passes this check.
                        return 1000002;
                    }
                    // Percent mode prints a label such as "-10%" and converts the rate into money.
                    // Example: +10 with quantity 2 and price 50 gives "+10%" and Summ1 = 10 * 2 *
                    // 50 / 100 = 10, sent as Charge.
                    string markup = (isDiscount ? "-" : "+") + absDiscount.ToString() + "%";
                    DrvFR1.StringForPrinting = markup;
                    DrvFR1.Summ1 = absDiscount * (decimal)absAmount * price / 100M;
                }
                if (isDiscount)
                {
                    res = DrvFR1.Discount();
                }
                else
                {
                    res = DrvFR1.Charge();
                }
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
            }
            return res;
        }

        /// <inheritdoc/>
        protected override int CloseCheck(int paymentMethod, decimal cash, decimal sum, decimal discount, int discountType, JsonArray addInfo)
        {
            int res = ErrorProvider.OK;
            // Each addInfo entry must be a JSON object with "head" and "content". Each is printed
            // as "head: content" before any total or payment step, and the first print failure
            // stops the close.
            for (int i = 0; i < addInfo.Count; i++)
            {
                JsonObject info = (JsonObject)addInfo[i];
                string str = info["head"].ToString();
                string content = info["content"].ToString();
                res = PrintString(str + ": " + content);
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
            }
            // Печать номера кассы и номера смены
            if (InOut.ContainsKey("print_session_and_logic_number") && ((JsonBoolean)InOut["print_session_and_logic_number"]).Value)
            {
                res = DrvFR1.GetECRStatus();
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
                int width = PrintWidth / 2;
                string str = width.ToString();
                string kassNmb = string.Format("Номер кассы в зале: {0}", DrvFR1.LogicalNumber);
                string exchangeNmb = string.Format("Номер смены: {0}", DrvFR1.SessionNumber + 1);
                // The line is built as two half-width columns. With PrintWidth 32 the format is
                // "{0,-16}{1,16}": the cash number is aligned left and the session number right.
                // Text longer than a column widens the line, and PrintString then splits it.
                string line = string.Format("{0,-" + str + "}{1," + str + "}",kassNmb,exchangeNmb);
                res = PrintString(line);
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
            }
            bool isDiscount = discount < 0;
            decimal absDiscount = Math.Abs(discount);
            // Если необходимо печатать зарплатную ведомость.
            if (paymentMethod == 1)
            {
                // The extra lines and the session line above are printed on both paths. The salary
                // path receives cash as its sum, together with the signed discount, and returns
                // from here.
                return SalaryCloseBill(cash, discount, discountType);
            }
            // The registers are cleared so a Summ1, text or check discount left from item
            // registration does not go into the check-level discount or charge.
            DrvFR1.Summ1 = 0.0M;
            DrvFR1.StringForPrinting = "";
            DrvFR1.DiscountOnCheck = 0;
            if (absDiscount != 0)
            {
                // discountType 1 is a fixed amount for the whole check, checked against sum. Any
                // other type, including 2, is taken as a percent in the else branch.
                if (discountType == 1)
                {
                    if (isDiscount && absDiscount > sum)
                    {
                        return 1000001;
                    }
                    // Фиксируем сумму без изменений 
                    DrvFR1.Summ1 = absDiscount;
                    if (isDiscount)
                    {
                        res = DrvFR1.Discount();
                    }
                    else
                    {
                        res = DrvFR1.Charge();
                    }
                    if (res != ErrorProvider.OK)
                    {
                        return res;
                    }
                }
                else
                {
                    if (isDiscount)
                    {
                        // Если это скидка, а не наценка, то она должна быть меньше 100%
                        if (absDiscount >= 100M)
                        {
                            return 1000002;
                        }
                        // A percent discount goes through the driver as a check discount rate. A
                        // rate of 100 or more returns 1000002 before anything is sent.
                        DrvFR1.DiscountOnCheck = (double)absDiscount;
                        res = DrvFR1.DiscountOnSlipDocument();
                        if (res != ErrorProvider.OK)
                        {
                            return res;
                        }
                    }
                    else
                    {
                        // A percent markup is converted to money here. Example: subtotal 200 and
                        // +5 gives "ВСЕГО = 200" printed, then Charge with Summ1 = 10 and text
                        // "+5%". InvariantCulture keeps a dot as the decimal separator.
                        res = DrvFR1.CheckSubTotal();
                        if (res != ErrorProvider.OK)
                        {
                            return res;
                        }
                        decimal totalSum = DrvFR1.Summ1;
                        decimal markUpSum = absDiscount * totalSum / 100M;
                        res = PrintString(string.Format(CultureInfo.InvariantCulture, "ВСЕГО = {0}", totalSum));
                        if (res != ErrorProvider.OK)
                        {
                            return res;
                        }
                        DrvFR1.Summ1 = markUpSum;
                        DrvFR1.StringForPrinting = "+" + absDiscount.ToString() + "%";
                        res = DrvFR1.Charge();
                        if (res != ErrorProvider.OK)
                        {
                            return res;
                        }
                    }
                }
            }
            // Необходимо получить сумму чека для того чтобы закрыть его без скидки (надбавки)
            res = DrvFR1.CheckSubTotal();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            decimal curSum = DrvFR1.Summ1;
            // Обнуляем данные о скидках, и о суммах, чтобы можно было закрыть чек нужной суммой
            DrvFR1.Summ1 = DrvFR1.Summ2 = DrvFR1.Summ3 = DrvFR1.Summ4 = 0M;
            // Payment method 0 puts cash into Summ1, 2 puts the sum into Summ3, 3 into Summ4, and
            // any other value into Summ1. For cash, a positive cash argument is sent as given, for
            // example cash 500 with subtotal 430 sends 500. Zero or negative cash sends the
            // subtotal.
            if (paymentMethod == 0)
            {
                // Если наличные не переданы - по умолчанию считаем что вся сумма оплачена наличными
                if (curSum == 0M)
                {
                    DrvFR1.Summ1 = curSum;
                }
                else
                {
                    DrvFR1.Summ1 = cash > 0 ? cash : curSum;
                }
            }
            else if(paymentMethod == 1)
            {
                DrvFR1.Summ2 = curSum;
            }
            else if (paymentMethod == 2)
            {
                DrvFR1.Summ3 = curSum;
            }
            else if (paymentMethod == 3)
            {
                DrvFR1.Summ4 = curSum;
            }
            else
            {
                DrvFR1.Summ1 = curSum;
            }

            DrvFR1.StringForPrinting = "";
            res = DrvFR1.CloseCheck();
            if (res != ErrorProvider.OK)
            {
                return res;
            }

            // После закрытия чека ждем завершения печати
            res = DrvFR1.WaitForPrinting();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // Записываем 1 в табл.1.ряд.1.поле 6
            DrvFR1.TableNumber = 1;
            DrvFR1.FieldNumber = 6;
            DrvFR1.RowNumber = 1;
            DrvFR1.ValueOfFieldInteger = 1;
            // Counterpart of OpenCheck: field 6 is set to 1 whatever value it held before the
            // check was opened. This is only reached when the check closed and printed without
            // error.
            res = DrvFR1.WriteTable();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // Запрашиваем статус, чтобы получить номер документа
            res = DrvFR1.GetECRStatus();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // The check number goes back to the caller through InOut. It is only set when every
            // step above succeeded.
            InOut["check_number"] = (JsonNumber)DrvFR1.OpenDocumentNumber;

            return res;
        }

        /// <inheritdoc/>
        protected override int PrintEgaisBill(string orgName, string inn, string kpp, int checkNumber, string url, string qdsStr)
        {
            int res = ErrorProvider.OK;

            string[] leftSideLines = new string[3];
            string[] rightSideLines = new string[3];

            res = DrvFR1.GetECRStatus();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // As in CloseCheck, the status query fills LogicalNumber and SessionNumber, and the
            // session is shown as SessionNumber + 1.
            int kassNmb = DrvFR1.LogicalNumber; 
            int shiftNmb = DrvFR1.SessionNumber + 1;

            DateTime dateTime;
            res = GetDateTime(out dateTime);
            if (res != ErrorProvider.OK)
            {

                return res;
            }

            // The left column gets PrintWidth/2 - 3 characters and the right one PrintWidth/2.
            // Example: width 42 gives "{0,-18}{1,21}", a 39-character line.
            string format = "{0,-"+ (PrintWidth / 2 - 3).ToString() + "}{1," + (PrintWidth / 2).ToString() + "}";

            // A name shorter than the width is centred with an equal gap on each side, and an odd
            // leftover space is dropped. Example: width 42 and a 20-character name give gaps of
            // 11. A name at or over the width is printed as is and split by PrintString.
            if ((PrintWidth - orgName.Length) > 0)
            {
                int gap = (PrintWidth - orgName.Length) / 2;
                string str = "{1}{0}{1}";
                string space = (gap > 0) ? new string(' ', gap) : string.Empty;
                string line = string.Format(str, orgName, space);
                res = PrintString(line);
            }
            else
            {
                res = PrintString(orgName);
            }
            if (res != ErrorProvider.OK)
            {
                return res;
            }

            leftSideLines[0] = string.Format("ИНН: {0}", inn);
            rightSideLines[0] = string.Format("КПП: {0}", kpp);
            leftSideLines[1] = string.Format("КАССА: {0}", kassNmb);
            rightSideLines[1] = string.Format("СМЕНА: {0}", shiftNmb);
            leftSideLines[2] = string.Format("ЧЕК: {0}", checkNumber);
            rightSideLines[2] = string.Format("ДАТА: {0:dd.MM.yyyy HH:mm}", dateTime);

            for (int i = 0; i < 3; i++)
            {
                string line = string.Format(format, leftSideLines[i], rightSideLines[i]);
                res = PrintString(line);
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
            }

            // StringQuantity is set once here, so the later FeedDocument calls in this method also
            // feed a single line.
            DrvFR1.StringQuantity = 1;
            res = DrvFR1.FeedDocument();
            if (res != ErrorProvider.OK)
            {
                return res;
            }

            try
            {
                // The 2D barcode members only exist on IDrvFR48. A driver without that interface
                // makes the cast throw; this is logged and the method returns 1000016 after the
                // header has already been printed.
                IDrvFR48 drv = (IDrvFR48)DrvFR1;
                drv.BarCode = url;
                drv.BarcodeType = 3;
                drv.BarcodeAlignment = TBarcodeAlignment.baCenter;

                drv.BarcodeStartBlockNumber = 0;
                drv.BarcodeParameter1 = 0;
                drv.BarcodeParameter2 = 0;
                drv.BarcodeParameter3 = 5;
                drv.BarcodeParameter4 = 0;
                drv.BarcodeParameter5 = 1;
            
                // If loading and printing the 2D barcode fails, a second attempt prints it through
                // PrintBarcodeGraph with the line range set just below. Only the failure of that
                // second attempt ends the method.
                res = drv.LoadAndPrint2DBarcode();
                if (res != ErrorProvider.OK)
                {
                    DrvFR1.FirstLineNumber = 1;
                    DrvFR1.LineNumber = 300;
                    res = DrvFR1.PrintBarcodeGraph();
                    if (res != ErrorProvider.OK)
                    {
                        return res;
                    }
                }
            }
            catch (System.InvalidCastException exc)
            {
                Lib.Log.WriteDebug(exc.Message);
                return 1000016;
            }
            
            res = DrvFR1.FeedDocument();
            if (res != ErrorProvider.OK)
            {
                return res;
            }

            // The URL is also printed as text under the barcode, split into several lines if it is
            // longer than PrintWidth.
            res = PrintString(url);
            if (res != ErrorProvider.OK)
            {
                return res;
            }

            res = DrvFR1.FeedDocument();
            if (res != ErrorProvider.OK)
            {
                return res;
            }

            // Ошибка печати этой строки некритична
            res = PrintString(qdsStr);
            if (res != ErrorProvider.OK)
            {
                // A failure here returns OK without reaching CloseNonFiscalBill, so in that case
                // the document is not fed, cut or followed by the header.
                return ErrorProvider.OK;
            }

            return CloseNonFiscalBill();
        }

        /// <inheritdoc/>
        protected override int ContinuePrint()
        {
            int res = DrvFR1.ContinuePrint();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // The driver only reports that printing resumed. The wait makes the method return once
            // printing has finished, or fails with the wait's result.
            return DrvFR1.WaitForPrinting();
        }

        /// <inheritdoc/>
        protected override int CancelCheck()
        {
            return DrvFR1.CancelCheck();
        }

        /// <inheritdoc/>
        protected override int CashIncome(decimal sum)
        {
            // Summ1 carries the amount for both cash income and cash outcome, so it must be set
            // right before the call.
            DrvFR1.Summ1 = sum;
            return DrvFR1.CashIncome();
        }

        /// <inheritdoc/>
        protected override int CashOutcome(decimal sum)
        {
            DrvFR1.Summ1 = sum;
            return DrvFR1.CashOutcome();
        }

        /// <inheritdoc/>
        protected override int PrintReport(int type)
        {
            int res = DrvFR1.GetECRStatus();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // The status query refreshes IsFMSessionOpen. When no session is open one is opened
            // before the report, and this happens before the report type is checked, so an unknown
            // type can still open a session.
            if (!DrvFR1.IsFMSessionOpen)
            {
                res = DrvFR1.OpenSession();
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
            }
            // Type 1 prints the report with cleaning, 2 without cleaning and 7 the department
            // report. Any other type returns 1000005 without printing.
            if (type == 1)
            {
                res = DrvFR1.PrintReportWithCleaning();
            }
            else if (type == 2)
            {
                res = DrvFR1.PrintReportWithoutCleaning();
            }
            else if (type == 7)
            {
                res = DrvFR1.PrintDepartmentReport();
            }
            else
            {
                return 1000005;
            }
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            return DrvFR1.WaitForPrinting();
        }

        /// <inheritdoc/>
        protected override int GetSerialNumber(out string serialNumber)
        {
            // SerialNumber is only read after a successful status query. On failure the caller
            // gets an empty string with the error code.
            int res = DrvFR1.GetECRStatus();
            if (res != ErrorProvider.OK)
            {
                serialNumber = "";
                return res;
            }
            serialNumber = DrvFR1.SerialNumber;
            return res;
        }

        /// <inheritdoc/>
        protected override int GetRegNumber(out string regNumber)
        {
            // The long serial number and RNM query runs under the system administrator password.
            // The password is not restored afterwards, so later driver calls keep using it.
            DrvFR1.Password = SysAdminPassword;
            int res = DrvFR1.GetLongSerialNumberAndLongRNM();
            // Driver result 115 is reported as 1000020 and any other non-zero result is passed
            // through; both give an empty regNumber.
            if (res == 115)
            {
                regNumber = "";
                return 1000020;
            }
            if (res != ErrorProvider.OK)
            {
                regNumber = "";
                return res;
            }
            regNumber = DrvFR1.RNM;
            return res;
        }

        /// <inheritdoc/>
        protected override int GetInn(out string inn)
        {
            // INN is read after a fresh status query, as GetSerialNumber does with the serial
            // number.
            int res = DrvFR1.GetECRStatus();
            if (res != ErrorProvider.OK)
            {
                inn = "";
                return res;
            }
            inn = DrvFR1.INN;
            return res;
        }

        /// <inheritdoc/>
        protected override int GetSum(out decimal sum)
        {
            // В случае драйвера штрих номер регистра = 0240 + 001 (Номер секции) 
            DrvFR1.RegisterNumber = 241;
            int res = DrvFR1.GetCashReg();
            if (res != ErrorProvider.OK)
            {
                sum = 0;
                return res;
            }
            sum = DrvFR1.ContentsOfCashRegister;
            return res;
        }

        /// <inheritdoc/>
        protected override int GetPaymentKinds(out JsonArray paymentKinds)
        {
            int res = ErrorProvider.OK;
            paymentKinds = new JsonArray();
            // The current password is saved and the administrator password is used for the reads.
            // The saved password is put back once all four rows have been read.
            int password = DrvFR1.Password;
            DrvFR1.Password = SysAdminPassword;
            // В таблице 5, ряды 1-4, поле 1 содержатся наименования форм оплат
            DrvFR1.TableNumber = 5;
            DrvFR1.FieldNumber = 1;
            // Rows 1 to 4 are read in order, so the array always holds four names in row order,
            // with row 1 at index 0.
            for (int i = 1; i <= 4; i += 1)
            {
                DrvFR1.RowNumber = i;
                res = DrvFR1.ReadTable();
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
                string paymentMethod = DrvFR1.ValueOfFieldString;
                paymentKinds.Add(paymentMethod);
            }
            DrvFR1.Password = password;
            return res;
        }

        /// <inheritdoc/>
        protected override int SetPaymentKinds(JsonArray paymentKinds)
        {
            int res = ErrorProvider.OK;
            DrvFR1.TableNumber = 5;
            DrvFR1.FieldNumber = 1;
            // At most three names are written, to rows 2 to 4: entry i goes to row i + 2. Example:
            // ["Карта", "Кредит"] writes rows 2 and 3 and leaves row 4 as it was. Every entry must
            // be a JSON string, and the current password is used.
            int count = paymentKinds.Count > 3 ? 3 : paymentKinds.Count;
            // Нельзя перезаписывать название первого варианта оплаты
            for (int i = 0; i < count; i++)
            {
                JsonString val = (JsonString)paymentKinds[i];
                DrvFR1.RowNumber = i + 2;
                DrvFR1.ValueOfFieldString = val.Value;
                res = DrvFR1.WriteTable();
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
            }
            return res;
        }

        /// <inheritdoc/>
        protected override int GetDateTime(out DateTime dt)
        {
            // Прежде чем запрашивать дату нужно опросить статус ECR
            int res = DrvFR1.GetECRStatus();
            if (res != ErrorProvider.OK)
            {
                // On failure dt is set to the local computer time, but the error code is still
                // returned, so callers must check it before using dt.
                dt = DateTime.Now;
                return res;
            }
            DateTime d = DrvFR1.Date;
            DateTime t = DrvFR1.Time;
            // The driver keeps the date and the time in separate properties. The date parts come
            // from Date and the clock parts from Time.
            dt = new DateTime(d.Year, d.Month, d.Day, t.Hour, t.Minute, t.Second);
            return res;
        }

        /// <inheritdoc/>
        protected override int SetDateTime(int day, int month, int year, int hour, int min, int sec)
        {
            // Прежде чем запрашивать дату нужно опросить статус ECR
            int res = DrvFR1.GetECRStatus();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            DateTime d = DrvFR1.Date;
            DateTime t = DrvFR1.Time;
            // Сохраняем текущее значение даты на принтере, если принтер откажется обновлять дату - вернем эти значения
            DateTime prevPrinterDate = new DateTime(d.Year, d.Month, d.Day, t.Hour, t.Minute, t.Second);
            // The DateTime constructor rejects impossible values, for example month 13, with
            // ArgumentOutOfRangeException before anything is sent to the printer.
            DateTime newDateTime = new DateTime(year, month, day, hour, min, sec);
            // Отправляем дату на принтер
            DrvFR1.Date = newDateTime;
            DrvFR1.Time = newDateTime;
            // The new value is sent as SetDate, then ConfirmDate, then SetTime with the same
            // value. The time is only set after the date is confirmed.
            res = DrvFR1.SetDate();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // Подтверждаем дату
            res = DrvFR1.ConfirmDate();
            // Если дату подтвердить не удалось, возвращаем прежнее значение
            if (res != ErrorProvider.OK)
            {
                // If the confirmation fails, the saved printer date and time are confirmed and set
                // again. The method then returns 1000004 so the caller knows the new date was not
                // taken.
                DrvFR1.Date = prevPrinterDate;
                DrvFR1.Time = prevPrinterDate;
                res = DrvFR1.ConfirmDate();
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
                res = DrvFR1.SetTime();
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
                return 1000004;
            }
            return DrvFR1.SetTime();
        }

        /// <inheritdoc/>
        protected override int GetBaudRate(out int baudRate)
        {
            int res = DrvFR1.GetExchangeParam();
            if (res != ErrorProvider.OK)
            {
                baudRate = 0;
                return res;
            }
            // The driver reports the speed as an index from 0 to 6, mapped here to 2400 through
            // 115200. Any other index gives baudRate 0 with a success code.
            int prop = DrvFR1.BaudRate;
            switch (prop)
            {
                case 0:
                    baudRate = 2400; break;
                case 1:
                    baudRate = 4800; break;
                case 2:
                    baudRate = 9600; break;
                case 3:
                    baudRate = 19200; break;
                case 4:
                    baudRate = 38400; break;
                case 5:
                    baudRate = 57600; break;
                case 6:
                    baudRate = 115200; break;
                default:
                    baudRate = 0; break;
            }
            return res;
        }

        /// <inheritdoc/>
        protected override int SetBaudRate(int newBaudRate)
        {
            int prop;
            switch (newBaudRate)
            {
                case 2400:
                    prop = 0; break;
                case 4800:
                    prop = 1; break;
                case 9600:
                    prop = 2; break;
                case 19200:
                    prop = 3; break;
                case 38400:
                    prop = 4; break;
                case 57600:
                    prop = 5; break;
                case 115200:
                    prop = 6; break;
                default:
                    // A speed not listed above falls back to index 6, so for example 14400 makes
                    // the port speed 115200.
                    prop = 6; break;
            }
            
            DrvFR1.BaudRate = prop;
            return DrvFR1.SetExchangeParam();
        }

        /// <inheritdoc/>
        protected override int GetCuttingType(out int cuttingType)
        {
            // Table 1 row 1 field 7 holds the cutting setting. CloseNonFiscalBill reads the same
            // field to decide whether to cut, 0 meaning no cut.
            DrvFR1.TableNumber = 1;
            DrvFR1.RowNumber = 1;
            DrvFR1.FieldNumber = 7;
            int res = DrvFR1.ReadTable();
            if (res != ErrorProvider.OK)
            {
                cuttingType = 0;
                return res;
            }
            cuttingType = DrvFR1.ValueOfFieldInteger;
            return res;
        }

        /// <inheritdoc/>
        protected override int SetCuttingType(int newCuttingType)
        {
            DrvFR1.TableNumber = 1;
            DrvFR1.RowNumber = 1;
            DrvFR1.FieldNumber = 7;
            DrvFR1.ValueOfFieldInteger = newCuttingType;
            return DrvFR1.WriteTable();
        }

        /// <inheritdoc/>
        protected override int IsFiscalMode(out bool? isFiscal)
        {
            // No mode query is made: the result is always unknown with code 1000016, the same code
            // PrintEgaisBill returns when IDrvFR48 is missing.
            isFiscal = null;
            return 1000016;
        }

        /// <inheritdoc/>
        protected override int GetSessionState(out bool? sessionOpen, out bool? runOut24Hours, out string description)
        {
            int res = DrvFR1.GetECRStatus();
            if (res != ErrorProvider.OK)
            {
                sessionOpen = null;
                runOut24Hours = null;
                description = "Не удалось определить статус смены";
                return res;
            }
            sessionOpen = DrvFR1.IsFMSessionOpen;
            runOut24Hours = DrvFR1.IsFM24HoursOver;
            // Example: an open session within 24 hours gives "Смена открыта, 24 часа не
            // превышены".
            description = "Смена " + (DrvFR1.IsFMSessionOpen ? "открыта" : "закрыта") + ", 24 часа " + (DrvFR1.IsFM24HoursOver ? "" : "не ") + "превышены";
            return res;
        }

        /// <inheritdoc/>
        protected override int CanOpenDocument(out bool? canOpen, out string reason)
        {
            // The short status is enough to read ECRMode. On failure the reason is the driver's
            // text for that failure and canOpen is unknown.
            int res = DrvFR1.GetShortECRStatus();
            if (res != ErrorProvider.OK)
            {
                canOpen = null;
                reason = DrvFR1.ResultCodeDescription;
                return res;
            }
            int ECRMode = DrvFR1.ECRMode;
            // Only modes 2, 4, 7 and 9 allow opening a document. Every other mode gives false with
            // a reason, and unlisted modes share the default text.
            if (ECRMode == 2 || ECRMode == 4 || ECRMode == 7 || ECRMode == 9)
            {
                canOpen = true;
                reason = null;
                return res;
            }
            canOpen = false;
            switch (ECRMode)
            {
                case 0:
                    reason = "Принтер в рабочем режиме";
                    break;
                case 1:
                    reason = "Выдача данных";
                    break;
                case 3:
                    reason = "Открытая смена, 24 часа кончились";
                    break;
                case 5:
                    reason = "Блокировка по неправильному паролю налогового инспектора";
                    break;
                case 6:
                    reason = "Ожидание подтверждения ввода даты";
                    break;
                case 8:
                    reason = "Открытый документ";
                    break;
                case 10:
                    reason = "Тестовый прогон";
                    break;
                case 11:
                    reason = "Печать полного фискального отчета";
                    break;
                case 12:
                    reason = "Печать длинного отчета ЭКЛЗ";
                    break;
                case 13:
                    reason = "Работа с фискальным подкладным документом";
                    break;
                case 14:
                    reason = "Печать подкладного документа";
                    break;
                case 15:
                    reason = "Фискальный подкладной документ сформирован";
                    break;
                default:
                    reason = "Неизвестный режим ККМ, открытие документа невозможно";
                    break;
            }
            return res;
        }

        /// <inheritdoc/>
        protected override int OpenCashBox()
        {
            return DrvFR1.OpenDrawer();
        }

        /// <inheritdoc/>
        protected override int WaitForPrinting()
        {
            return DrvFR1.WaitForPrinting();
        }
        
        /// <inheritdoc/>
        protected override string GetErrorDescription(int errCode)
        {
            // Only -2 has its own text. For every other code the text is the driver's description
            // of its last operation, and errCode itself is not looked up.
            if (errCode == -2)
            {
                return "COM порт недоступен";
            }
            return DrvFR1.ResultCodeDescription;
        }

        /// <summary>
        /// Разбивает строку длинее ширины принтера на несколько строк
        /// </summary>
        /// <param name="str">Строка</param>
        /// <returns>Список строк</returns>
        private List<string> SplitLongString(string str)
        {
            // Only reached from PrintString for text longer than PrintWidth. That guarantees
            // LastIndexOf is given a start index inside the string and that each loop pass removes
            // at least one character.
            string longString = str;
            string line;
            List<string> lines = new List<string>();
            do
            {
                if (longString.Length <= PrintWidth)
                {
                    lines.Add(longString);
                    break;
                }
                // The line is cut at the last space at or before index PrintWidth, or hard at
                // PrintWidth if there is none or it is the first character. The space stays at the
                // start of the next piece. For example, width 10 and "abcd efghij klm" give "abcd",
                // " efghij" and " klm".
                int index = longString.LastIndexOf(' ', PrintWidth);
                line = longString.Substring(0, index <= 0 ? PrintWidth : index);
                lines.Add(line);
                longString = longString.Remove(0, line.Length);
            } while (longString.Length != 0);
            return lines;
        }

        /// <summary>
        /// Открывает чек на продажу/возврат товаров с учетной системы "Зарплата"
        /// </summary>
        private int SalaryOpenBill(int orderNum, bool isReturn)
        {
            int res = ErrorProvider.OK;
            int width = PrintWidth;
            // Both values are replaced by driver values or by empty strings below before they are
            // used.
            string serialNumber = new string((char)0, 1); ;
            string inn = new string((char)0, 1);
            res = DrvFR1.GetECRStatus();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            try
            {
                // The property reads are wrapped in try blocks so that an unreadable value becomes
                // an empty string instead of ending the receipt.
                serialNumber = DrvFR1.SerialNumber;
            }
            catch (Exception)
            {
                // серийный номер может быть не читаемым в несинхронизированном кассовом модуле
                serialNumber = String.Empty;
            }
            if (String.IsNullOrEmpty(serialNumber))
            {
                serialNumber = String.Empty;
            }

            try
            {
                inn = DrvFR1.INN;
            }
            catch (Exception)
            {
                // инн может быть не читаемым в несинхронизированном кассовом модуле
                inn = String.Empty;
            }
            // при отсутствии ИНН в кассе, чтобы не ломался формат, подставлям "?"
            if (String.IsNullOrEmpty(inn))
            {
                // Twelve question marks take the place of a missing INN, so the padding below does
                // not change it.
                inn = new string('?', 12);
                Lib.Log.WriteInfo("inn is null");
            }
            // при необходимости добиваем до необходимого количества символов
            string correctLengthInn = inn.PadLeft(12, '0');
            // PadLeft only lengthens: a serial number shorter than 8 or an INN shorter than 12
            // gets leading zeros, and longer values are kept whole.
            string correctLengthSerialNumber = serialNumber.PadLeft(8, '0');
            // подбор отступов для строки с номером заказа
            string orderString = "НМ {0,8}{1} ИНН {2,12} #{3,4:D4}";
            string orderNum1String = "";
            int orderNum1StringCount = 0;
            string orderGap = "";
            // The line is first formatted with an empty gap to measure it, then the gap fills it
            // up to PrintWidth. Example: "НМ " 3 + serial 8 + " ИНН " 5 + INN 12 + " #" 2 + order
            // 4 is 34 characters, so width 42 gives a gap of 8. A full or overlong line gets no
            // gap.
            orderNum1StringCount = String.Format(orderString, correctLengthSerialNumber, "", correctLengthInn, orderNum).Length;
            orderGap = (width - orderNum1StringCount > 0) ? new string(' ', width - orderNum1StringCount) : String.Empty;
            correctLengthSerialNumber = serialNumber.PadLeft(8, '0');
            correctLengthInn = inn.PadLeft(12, '0');
            orderNum1String = String.Format(orderString, correctLengthSerialNumber, orderGap, correctLengthInn, orderNum);
            res = PrintString(orderNum1String);
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            DateTime dt;
            res = GetDateTime(out dt);
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // The date line uses the printer's clock through GetDateTime, not the computer's, with
            // a two-digit year.
            string dateString = dt.ToString("dd.MM.yy HH:mm");
            res = PrintString(dateString);
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // подбор отступов для надписи "Возврат продажи" / "Продажа"
            string stringReturnSale = isReturn ? "ВОЗВРАТ ПРОДАЖИ" : "ПРОДАЖА";
            string typeDocString; 
            typeDocString = stringReturnSale + "{0}№{1,4:D4}";
            // The document type goes on the left and the order number on the right. Example:
            // "ПРОДАЖА" 7 + "№" 1 + 4 digits is 12 characters, so width 32 gives a gap of 20.
            orderNum1StringCount = String.Format(typeDocString, "", orderNum).Length;
            orderGap = (width - orderNum1StringCount > 0) ? new string(' ', width - orderNum1StringCount) : String.Empty;
            string typeDocString1 = String.Format(typeDocString, orderGap, orderNum);
            res = PrintString(typeDocString1);            
            return res;
        }

        /// <summary>
        /// Закрывает чек для учетной системы "Зарплата"
        /// </summary>
        private int SalaryCloseBill(decimal sum, decimal discount, int discountType)
        {
            int res = ErrorProvider.OK;
            // Печатаем пустую строку для визуального отделения продажи и печати результата вычислений
            res = PrintString("\n");
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // Выводим скидку(надбавку)
            int width = PrintWidth;
            // Only a fixed-amount discount (type 1) is printed and applied here; a percent
            // discountType leaves sum unchanged. Example: sum 100 and discount -15 print "СКИДКА"
            // and 15.00 at the right edge, and sum becomes 85.
            if (discountType == 1 && discount != 0)
            {
                decimal absDiscount = Math.Abs(discount);
                // Если это скидка, а не надбавка - проверяем чтобы скидка не была больше суммы
                if (discount < 0 && absDiscount > sum)
                {
                    return 1000001;
                }
                sum += discount;
                // Печатаем скидку или надбавку
                string strText = discount < 0 ? "СКИДКА" : "НАДБАВКА";
                string format = strText + "{0}{1:F2}";
                bool positive = width - string.Format(format, "", absDiscount).Length > 0;
                string space = positive ? new string(' ', width - string.Format(format, "", absDiscount).Length) : string.Empty;
                string text = string.Format(CultureInfo.InvariantCulture, format, space, absDiscount);
                res = PrintString(text);
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
            }
            // Выводим итоговую сумму по счету
            width = PrintWidth / 2;
            // The total is padded to half the width and printed with font 2, and it is not split
            // if too long. Example: sum 85 gives "ИТОГ" + gap + "=85.00" at 16 characters when
            // PrintWidth is 32.
            string formatForResult = "ИТОГ{0}={1:F2}";
            bool positiveSpaceForResult = width - string.Format(formatForResult, "", sum).Length > 0;
            string spaceForResult = positiveSpaceForResult ? new string(' ', width - string.Format(formatForResult, "", sum).Length) : string.Empty;
            string textForResult = string.Format(CultureInfo.InvariantCulture, formatForResult, spaceForResult, sum);
            // Если сообщение слишком длинное, то в этом нет ничего страшного
            res = PrintStringWithFont(textForResult, 2);
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // Читаем наименование формы оплаты из табл.5 ряд 2
            DrvFR1.TableNumber = 5;
            DrvFR1.FieldNumber = 1;
            DrvFR1.RowNumber = 2;
            res = DrvFR1.ReadTable();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            string paymentMethod = DrvFR1.ValueOfFieldString;
            width = PrintWidth;
            string formatForChange = " " + paymentMethod + "{0}={1:F2}";
            bool positiveSpaceForChange = width - string.Format(formatForChange, "", sum).Length > 0;
            string spaceForChange = positiveSpaceForChange ? new string(' ', width - string.Format(formatForChange, "", sum).Length) : string.Empty;
            string textForChange = string.Format(CultureInfo.InvariantCulture, formatForChange, spaceForChange, sum);
            // Если сообщение слишком длинное, то в этом нет ничего страшного
            res = PrintString(textForChange);
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            return CloseNonFiscalBill();
        }

        /// <summary>
        /// Печатает строку с шрифтом определенного размера
        /// </summary>
        private int PrintStringWithFont(string str, int font)
        {
            // Unlike PrintString, this sends the text in one call without splitting it to the
            // paper width.
            DrvFR1.UseReceiptRibbon = true;
            DrvFR1.StringForPrinting = str;
            DrvFR1.FontType = font;
            return DrvFR1.PrintStringWithFont();
        }

        /// <summary>
        /// Печатает строку чека
        /// </summary>
        private int PrintString(string str)
        {
            int res = ErrorProvider.OK;
            // Text that fits PrintWidth goes out in one call. Longer text is split by
            // SplitLongString and printed piece by piece, stopping at the first failure with the
            // earlier pieces already printed.
            DrvFR1.UseReceiptRibbon = true;
            if (str.Length <= PrintWidth)
            {
                DrvFR1.StringForPrinting = str;
                return DrvFR1.PrintString();
            }
            List<string> lines = SplitLongString(str);
            // Если сообщение слишком длинное - разбиваем его на части и выводим по кусочкам
            for (int i = 0; i < lines.Count; i++)
            {
                DrvFR1.StringForPrinting = lines[i];
                res = DrvFR1.PrintString();
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
            }
            return res;
        }

        /// <summary>
        /// Печатает строчку чека
        /// </summary>
        private int PrintPosition(string name, double absAmount, decimal price, decimal discount, int discountType)
        {
            int res = ErrorProvider.OK;
            int width = PrintWidth;
            // Печатаем наименование позиции
            res = PrintString(name);
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // Печатаем количество и стоимость за единицу
            if (absAmount > 1)
            {
                string strAmountAndPrice = string.Format(CultureInfo.InvariantCulture, "{0:F3} X {1:F2}", absAmount, price);
                bool positive = width - strAmountAndPrice.Length > 0;
                string space = positive ? new string(' ', width - strAmountAndPrice.Length) : string.Empty;
                string text = space + strAmountAndPrice;
                res = PrintString(text);
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
            }
            // Печатаем общую сумму строки
            // В этом случае считаем сами
            decimal totalSum = price * (decimal)absAmount;
            string formatForTotal = "{0}={1:F2}";
            bool positiveSpaceForTotal = width - string.Format(formatForTotal, "", totalSum).Length > 0;
            string spaceForTotal = positiveSpaceForTotal ? new string(' ', width - string.Format(formatForTotal, "", totalSum).Length) : string.Empty;
            string textForTotal = string.Format(CultureInfo.InvariantCulture, formatForTotal, spaceForTotal, totalSum);
            res = PrintString(textForTotal);
            return res;
        }

        /// <summary>
        /// Печатает шапку
        /// </summary>
        private int PrintHeader()
        {
            // Two lines are fed before the header rows are printed.
            DrvFR1.StringQuantity = 2;
            int res = DrvFR1.FeedDocument();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            int clicheStringNumber = DrvFR1.ClicheStringNumber;
            // Если номер строки клише не задан, берем его из структуры таблицы 4
            if (clicheStringNumber == 0)
            {
                DrvFR1.TableNumber = 4;
                res = DrvFR1.GetTableStruct();
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
                // When ClicheStringNumber is 0, the last row of table 4 comes from the table
                // structure, which GetTableStruct returns in RowNumber.
                clicheStringNumber = DrvFR1.RowNumber;
            }
            // Four rows are printed, ending at the cliche row number: for example 6 prints rows 3,
            // 4, 5 and 6. Rows that are blank after trimming are skipped.
            int lineNmb = clicheStringNumber - 3;
            int endIndex = clicheStringNumber + 1;
            for (; lineNmb != endIndex; lineNmb += 1)
            {
                string line = "";
                DrvFR1.TableNumber = 4;
                DrvFR1.RowNumber = lineNmb;
                DrvFR1.FieldNumber = 1;
                DrvFR1.ReadTable();
                line = DrvFR1.ValueOfFieldString;
                // Если строка шапки не пустая, печатаем ее
                if (line.Trim() != String.Empty)
                {
                    res = PrintString(line);
                    if (res != ErrorProvider.OK)
                    {
                        return res;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Закрывает нефискальный чек
        /// </summary>
        private int CloseNonFiscalBill()
        {
            int res = ErrorProvider.OK;
            // Six lines are fed before the optional cut. The header rows are then printed after
            // the cut, so they land on the paper that follows it.
            DrvFR1.StringQuantity = 6;
            res = DrvFR1.FeedDocument();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            // Запрашиваем необходимость в обрезе чека : 0 - нет
            DrvFR1.TableNumber = 1;
            DrvFR1.FieldNumber = 7;
            DrvFR1.RowNumber = 1;
            res = DrvFR1.ReadTable();
            if (res != ErrorProvider.OK)
            {
                return res;
            }
            int autoCut = DrvFR1.ValueOfFieldInteger;
            if (autoCut != 0)
            {
                res = DrvFR1.CutCheck();
                if (res != ErrorProvider.OK)
                {
                    return res;
                }
            }
            res = PrintHeader();
            return res;
        }

    }
}
