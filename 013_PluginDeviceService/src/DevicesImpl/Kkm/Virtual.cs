/*
 * Emulates a cash register with no hardware. Nothing is printed; the last document is kept in one
 * JSON object, virtualReceipt. OpenCheck resets positions and time and records the operation kind
 * and order number. SaleReturn adds positions, and CloseCheck fills in totals and hands the
 * receipt to InOut. The key sumForGet keeps a running cash balance. Cash closes and CashIncome add
 * to it, while cash returns and CashOutcome subtract from it. The same object lives for the whole
 * instance, so keys such as addInfo, amount and sumForGet carry over from one document to the next
 * until they are overwritten.
 */
using System.Collections.Generic;

using Json;

namespace Plugin.DeviceService.DevicesImpl.Kkm
{
    internal class Virtual : IKkm
    {

        /// <summary>
        /// Never recreated, so sumForGet accumulates across all documents of this instance.
        /// </summary>
        private JsonObject virtualReceipt = new JsonObject();
        /// <summary>
        /// An entry's index is the payment method code, and code 0 is treated as cash in
        /// CloseCheck.
        /// </summary>
        private JsonArray paymentKinds = new JsonArray();

        public Virtual()
        {

            paymentKinds.Add("НАЛИЧНЫМИ");
            paymentKinds.Add("ПОД ЗАРПЛАТУ");
            paymentKinds.Add("КАРТОЙ");
            paymentKinds.Add("КРЕДИТОМ");
        }


        public override void Create()
        {
            return;
        }

        public override void Release()
        {
            return;
        }

        protected override int SwitchOn(int port)
        {
            return 0;
        }

        public override int SwitchOff()
        {
            return 0;
        }

        protected override int GetPassword(out string password)
        {
            password = "";
            return 0;
        }
        protected override int SetPassword(string password)
        {
            return 0;
        }

        protected override int Beep()
        {
            return 0;
        }

        protected override int Cut()
        {
            return 0;
        }

        /// <summary>
        /// paymentMethod is not used here; only CloseCheck uses it.
        /// </summary>
        protected override int OpenCheck(int paymentMethod, int orderNum, bool isReturn)
        {
            OpenBill(orderNum, isReturn);
            return 0;
        }

        protected override int SaleReturn(string name, double amount, decimal price, decimal discount, int discountType, int paymentMethod)
        {
            // Quantity is stored unsigned, so a return passed as -2 is recorded as 2.
            double absAmount = System.Math.Abs(amount);
            PrintPosition(name, absAmount, price, discount, discountType);
            return 0;
        }

        protected override int CloseCheck(int paymentMethod, decimal cash, decimal sum, decimal discount, int discountType, JsonArray addInfo)
        {
            if (!virtualReceipt.ContainsKey("addInfo"))
            {
                virtualReceipt.Add("addInfo", addInfo);
            }
            else
            {
                virtualReceipt["addInfo"] = addInfo;
            }

            // total is replaced by an empty object on every close. No field from an earlier
            // receipt survives, and the Add branches below are the ones that run.
            if (!virtualReceipt.ContainsKey("total"))
            {
                virtualReceipt.Add("total", new JsonObject());
            }
            else
            {
                virtualReceipt["total"] = new JsonObject();
            }

            JsonObject total = (JsonObject)virtualReceipt["total"];
            // paymentMethod must be a valid index into paymentKinds whose entry is a string.
            string paymentMethodStr = ((JsonString)paymentKinds[paymentMethod]).Value;

            if (!total.ContainsKey("paymentMethodCode"))
            {
                total.Add("paymentMethodCode", paymentMethod);
            }
            else
            {
                total["paymentMethodCode"] = new JsonNumber(paymentMethod);
            }

            if (!total.ContainsKey("paymentMethod"))
            {
                total.Add("paymentMethod", paymentMethodStr);
            }
            else
            {
                total["paymentMethod"] = new JsonString(paymentMethodStr);
            }


            if (!total.ContainsKey("getFromCustomer"))
            {
                total.Add("getFromCustomer", (double)cash);
            }
            else
            {
                total["getFromCustomer"] = new JsonNumber((double)cash);
            }


            if (!total.ContainsKey("change"))
            {
                // For example, cash 1000 and sum 730 give change 270. The change is negative when
                // cash is less than sum.
                total.Add("change", ((double)cash - (double)sum));
            }
            else
            {
                total["change"] = new JsonNumber((double)cash - (double)sum);
            }

            // Only cash payments (code 0) change the running balance.
            if (paymentMethod == 0)
            {
                // Relies on lastOper set by an earlier OpenCheck, CashIncome or CashOutcome. Any
                // value other than "sale" is handled as a return.
                if (virtualReceipt["lastOper"].ToString() == "sale")
                {
                    if (!virtualReceipt.ContainsKey("sumForGet"))
                    {
                        virtualReceipt.Add("sumForGet", (double)sum);
                    }
                    else
                    {
                        // For example, a stored 500 plus a sale of 300 gives 800.
                        JsonNumber oldSum = (JsonNumber)virtualReceipt["sumForGet"];
                        virtualReceipt["sumForGet"] = new JsonNumber(oldSum.Value + (double)sum);
                    }
                }
                else
                {
                    // PrintBill passes a return's sum negative, a CloseCheck command positive.
                    double returned = System.Math.Abs((double)sum);
                    // For example, a stored 800 and a return of 300, given with either sign, gives
                    // 500.
                    if (!virtualReceipt.ContainsKey("sumForGet"))
                    {
                        virtualReceipt.Add("sumForGet", -returned);
                    }
                    else
                    {
                        JsonNumber oldSum = (JsonNumber)virtualReceipt["sumForGet"];
                        virtualReceipt["sumForGet"] = new JsonNumber(oldSum.Value - returned);
                    }
                }

            }

            // OpenBill removed dateTime, so each receipt gets its close time here. CashIncome
            // writes the day first, while this line and CashOutcome write the year first.
            if (!virtualReceipt.ContainsKey("dateTime"))
            {
                virtualReceipt.Add("dateTime", System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
            }

            // The receipt is handed over under the key virtualReceipt.
            InOut.Add("virtualReceipt", virtualReceipt);
            return 0;
        }

        protected override int PrintEgaisBill(string orgName, string inn, string kpp, int checkNumber, string url, string qdsStr)
        {
            return 0;
        }

        protected override int CancelCheck()
        {
            return 0;
        }

        /// <summary>
        /// lastOper and dateTime are only filled when absent, so after a sale they keep the sale's
        /// values. For example, a balance of 0 plus an income of 1000 gives 1000.
        /// </summary>
        protected override int CashIncome(decimal sum)
        {
            if (!virtualReceipt.ContainsKey("dateTime"))
            {
                virtualReceipt.Add("dateTime", System.DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            }

            if (!virtualReceipt.ContainsKey("lastOper"))
            {
                virtualReceipt.Add("lastOper", "income");
            }

            if (!virtualReceipt.ContainsKey("sumForGet"))
            {
                virtualReceipt.Add("sumForGet", 0d);
            }

            virtualReceipt["amount"] = new JsonNumber((double)sum);
            JsonNumber oldSum = (JsonNumber)virtualReceipt["sumForGet"];
            virtualReceipt["sumForGet"] = new JsonNumber(oldSum.Value + (double)sum);

            InOut.Add("virtualReceipt", virtualReceipt);
            return 0;
        }

        protected override int CashOutcome(decimal sum)
        {
            if (!virtualReceipt.ContainsKey("dateTime"))
            {
                virtualReceipt.Add("dateTime", System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
            }

            if (!virtualReceipt.ContainsKey("lastOper"))
            {
                virtualReceipt.Add("lastOper", "outcome");
            }

            if (!virtualReceipt.ContainsKey("sumForGet"))
            {
                virtualReceipt.Add("sumForGet", 0d);
            }

            // amount holds only the latest deposit or withdrawal and is overwritten each time.
            virtualReceipt["amount"] = new JsonNumber((double)sum);
            JsonNumber oldSum = (JsonNumber)virtualReceipt["sumForGet"];
            // For example, 1000 minus 250 gives 750. The balance can go below zero.
            virtualReceipt["sumForGet"] = new JsonNumber(oldSum.Value - (double)sum);

            InOut.Add("virtualReceipt", virtualReceipt);
            return 0;
        }

        protected override int PrintReport(int type)
        {
            return 0;
        }

        protected override int GetSerialNumber(out string serialNumber)
        {
            serialNumber = "";
            return 0;
        }

        protected override int GetRegNumber(out string regNumber)
        {
            regNumber = "";
            return 0;
        }

        protected override int GetInn(out string inn)
        {
            inn = "";
            return 0;
        }

        /// <summary>
        /// Before any cash operation has stored sumForGet, the key lookup throws. The sum is then
        /// reported as 0 with code 1000000.
        /// </summary>
        protected override int GetSum(out decimal sum)
        {
            try
            {
                JsonNumber oldSum = (JsonNumber)virtualReceipt["sumForGet"];
                // The balance is kept as a double and converted to decimal here.
                sum = (decimal)oldSum.Value;
            }
            catch (KeyNotFoundException)
            {
                sum = 0.0m;
                return 1000000;
            }

            return 0;
        }

        protected override int GetPaymentKinds(out JsonArray paymentKinds)
        {
            // Hands out the stored array itself.
            paymentKinds = this.paymentKinds;
            return 0;
        }

        /// <summary>
        /// The incoming array must have at least one element. Its first entry is overwritten with
        /// the previous cash name, so code 0 keeps its label.
        /// </summary>
        protected override int SetPaymentKinds(JsonArray paymentKinds)
        {
            var cashType = (JsonString)this.paymentKinds[0];
            this.paymentKinds = paymentKinds;
            this.paymentKinds[0] = cashType;
            return 0;
        }

        protected override int GetDateTime(out System.DateTime dt)
        {
            dt = System.DateTime.Now;
            return 0;
        }

        protected override int SetDateTime(int day, int month, int year, int hour, int min, int sec)
        {
            return 0;
        }

        protected override int GetBaudRate(out int baudRate)
        {
            baudRate = 0;
            return 0;
        }

        protected override int SetBaudRate(int newBaudRate)
        {
            return 0;
        }

        protected override int GetCuttingType(out int cuttingType)
        {
            cuttingType = 0;
            return 0;
        }

        protected override int SetCuttingType(int newCuttingType)
        {
            return 0;
        }

        /// <summary>
        /// Reports no fiscal state: null with the nonzero code 1000016. GetSessionState below does
        /// the same.
        /// </summary>
        protected override int IsFiscalMode(out bool? isFiscal)
        {
            isFiscal = null;
            return 1000016;
        }

        protected override int GetSessionState(out bool? sessionOpen, out bool? runOut24Hours, out string description)
        {
            sessionOpen = null;
            runOut24Hours = null;
            description = "";
            return 1000016;
        }

        /// <summary>
        /// Always allows a new document.
        /// </summary>
        protected override int CanOpenDocument(out bool? canOpen, out string reason)
        {
            canOpen = true;
            reason = null;
            return 0;
        }

        protected override int OpenCashBox()
        {
            return 0;
        }


        /// <summary>
        /// Every code gets an empty description.
        /// </summary>
        protected override string GetErrorDescription(int errCode)
        {
            return "";
        }

        private void OpenBill(int orderNum, bool isReturn)
        {
            // A new receipt starts with no positions and no time.
            virtualReceipt.Remove("positions");
            virtualReceipt.Remove("dateTime");
            // CloseCheck reads lastOper to decide whether a cash close adds to or subtracts from
            // sumForGet.
            if (!virtualReceipt.ContainsKey("lastOper"))
            {
                virtualReceipt.Add("lastOper", isReturn ? "return" : "sale");
            }
            else
            {
                virtualReceipt["lastOper"] = new JsonString(isReturn ? "return" : "sale");
            }

            if (!virtualReceipt.ContainsKey("orderNumber"))
            {
                virtualReceipt.Add("orderNumber", orderNum);
            }
            else
            {
                virtualReceipt["orderNumber"] = new JsonNumber(orderNum);
            }
        }

        private void PrintPosition(string name, double absAmount, decimal price, decimal discount, int discountType)
        {
            // A new array is used only for the first position of a receipt; after that, positions
            // are appended to the stored array.
            JsonArray positions = new JsonArray();
            JsonObject position = new JsonObject();
            position.Add("name", name);
            position.Add("quantity", absAmount);
            position.Add("price", (double)price);
            // The sum is quantity times price as doubles, for example 2 × 49.9 = 99.8. The
            // discount and discountType are not applied.
            position.Add("sum", (absAmount * (double)price));

            if (!virtualReceipt.ContainsKey("positions"))
            {
                positions.Add(position);
                virtualReceipt.Add("positions", positions);
            }
            else
            {
                // Later positions are appended to the array already stored under positions.
                positions = (JsonArray)virtualReceipt["positions"];
                positions.Add(position);
                virtualReceipt["positions"] = positions;
            }
        }

    }
}
