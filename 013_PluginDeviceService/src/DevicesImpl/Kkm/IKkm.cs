/*
 * Maps a JSON request to calls on a cash register, and writes the results back into the same JSON
 * object. A caller assigns InOut, which also sets Command and PrintWidth, and then calls Route.
 * Route uses reflection to find the parameterless non-public method named by Command. Each such
 * wrapper reads its arguments from InOut and calls the abstract device operation that a concrete
 * register class supplies. On success it adds result keys to InOut; on failure it returns a
 * nonzero code, and SetErrorDescription can turn that code into text. Composite commands such as
 * PrintBill and PrintSetOfBills chain the open, item, close and EGAIS steps, stopping at the first
 * nonzero code.
 */
using Json;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Plugin.DeviceService.DevicesImpl.Kkm
{
  /// <summary>
  /// Общий интерфейс ККМ
  /// </summary>
  internal abstract class IKkm
  {
    protected const int SalaryPaymentMethod = 1;
    /// <summary>
    /// SetPassword falls back to this value, as a string ("30"), when the request has no usable
    /// password.
    /// </summary>
    protected const int SysAdminPassword = 30;

    /// <summary>
    /// Holds the method name that Route looks up. The InOut setter overwrites it, so it is set
    /// directly only when no request object is assigned.
    /// </summary>
    protected string _Command = string.Empty;
    /// <summary>
    /// Shared request/response object: wrappers read their arguments from it and add their results
    /// and error_description to it.
    /// </summary>
    protected JsonObject _InOut = new JsonObject();

    /// <summary>
    /// Ширина печати торгового чека
    /// </summary>
    protected int PrintWidth;

    /// <summary>
    /// Команда для ККМ
    /// </summary>
    public string Command
    {
      get
      {
        return _Command;
      }
      set
      {
        _Command = value;
      }
    }

    /// <summary>
    /// Входные/выходные параметры для ККМ
    /// </summary>
    public JsonObject InOut
    {
      get
      {
        return _InOut;
      }
      set
      {
        _InOut = value;

        // Missing kkm_command resets Command to empty, so Route finds nothing and returns its
        // unknown-command code instead of rerunning the previous command.
        if (_InOut.ContainsKey("kkm_command"))
        {
          var strValue = (JsonString)_InOut["kkm_command"];
          this.Command = strValue.Value;
        }
        else
        {
          this.Command = "";
        }

        // Both a missing print_width and an explicit 0 give the default width of 47; any other
        // number, negative included, is kept as sent.
        if (_InOut.ContainsKey("print_width"))
        {
          var intValue = (JsonNumber)_InOut["print_width"];
          this.PrintWidth = (int)intValue.Value;
          if (this.PrintWidth == 0)
          {
            this.PrintWidth = 47;
          }
        }
        else
        {
          this.PrintWidth = 47;
        }
      }
    }

    public abstract void Create();
    public abstract void Release();
    public abstract int SwitchOff();
    protected abstract int SwitchOn(int port);
    protected abstract int GetPassword(out string password);
    protected abstract int SetPassword(string password);
    protected abstract int Beep();
    protected abstract int Cut();
    protected abstract int OpenCheck(int paymentMethod, int orderNum, bool isReturn);
    protected abstract int SaleReturn(
      string name,
      double amount,
      decimal price,
      decimal discount,
      int discountType,
      int paymentMethod
    );
    protected abstract int CloseCheck(
      int paymentMethod,
      decimal cash,
      decimal sum,
      decimal discount,
      int discountType,
      JsonArray addInfo
    );
    protected abstract int PrintEgaisBill(
      string orgName,
      string inn,
      string kpp,
      int checkNumber,
      string url,
      string qdsStr
    );
    protected abstract int CancelCheck();
    protected abstract int CashIncome(decimal sum);
    protected abstract int CashOutcome(decimal sum);
    protected abstract int PrintReport(int type);
    protected abstract int GetSerialNumber(out string serialNumber);
    protected abstract int GetRegNumber(out string regNumber);
    protected abstract int GetInn(out string inn);
    protected abstract int GetSum(out decimal sum);
    protected abstract int GetPaymentKinds(out JsonArray paymentKinds);
    protected abstract int SetPaymentKinds(JsonArray paymentKinds);
    protected abstract int GetDateTime(out DateTime dt);
    protected abstract int SetDateTime(int day, int month, int year, int hour, int min, int sec);
    protected abstract int GetBaudRate(out int baudRate);
    protected abstract int SetBaudRate(int newBaudRate);
    protected abstract int GetCuttingType(out int cuttingType);
    protected abstract int SetCuttingType(int newCuttingType);
    protected abstract int IsFiscalMode(out bool? isFiscal);
    protected abstract int GetSessionState(out bool? sessionOpen, out bool? runOut24Hours, out string description);
    protected abstract int CanOpenDocument(out bool? canOpen, out string reason);
    protected abstract int OpenCashBox();

    /// <summary>
    /// Перенаправить команду выполнения метода
    /// </summary>
    /// <returns>Результат выполнения команды</returns>
    public int Route()
    {
      // Looks up the runtime type, so methods declared in the concrete register class can be
      // routed too. Only non-public instance methods with no parameters match. For example, a
      // Command of "OpenCheck" selects the JSON-reading wrapper, not the abstract overload that
      // takes arguments.
      Type type = this.GetType();
      MethodInfo funcInfo = type.GetMethod(
        Command,
        BindingFlags.Instance | BindingFlags.NonPublic,
        null,
        Type.EmptyTypes,
        null
      );
      if (funcInfo == null)
      {
        return 1000019;
      }
      else
      {
        // The invoked method must return int, or the unboxing cast fails. Exceptions thrown inside
        // it reach the caller wrapped in TargetInvocationException.
        return (int)funcInfo.Invoke(this, null);
      }
    }

    /// <summary>
    /// Reads com_port from InOut and passes its integer part to the abstract SwitchOn. Without the
    /// key it returns 1000007 before touching the device.
    /// </summary>
    public int SwitchOn()
    {
      JsonNumber port;
      if (InOut.ContainsKey("com_port"))
      {
        port = (JsonNumber)InOut["com_port"];
      }
      else
      {
        return 1000007;
      }
      int errorCode = SwitchOn((int)port.Value);
      return errorCode;
    }

    /// <summary>
    /// Finds the order number among addInfo entries, which are objects with head and content
    /// strings. The first entry whose head is "Номер заказа" wins, and its content goes through
    /// int.Parse, so non-numeric content throws FormatException. If no entry matches, or the array
    /// is empty, the result is 0. Every entry scanned must have a head key.
    /// </summary>
    protected int ExtractOrderNum(JsonArray addInfo)
    {
      var orderNum = 0;
      for (var i = 0; i < addInfo.Count; ++i)
      {
        var item = (JsonObject)addInfo[i];
        var head = (JsonString)item["head"];
        if (head.Value == "Номер заказа")
        {
          head = (JsonString)item["content"];
          orderNum = int.Parse(head.Value);
          break;
        }
      }
      return orderNum;
    }

    /// <summary>
    /// Получить пароль оператора
    /// </summary>
    /// <returns>Результат выполнения метода</returns>
    protected int GetPassword()
    {
      string password;
      int errorCode = GetPassword(out password);
      if (errorCode != 0)
      {
        return errorCode;
      }
      // The password is added only after a successful read, so a failing device call leaves InOut
      // without a password key.
      InOut.Add("password", password);
      return errorCode;
    }

    /// <summary>
    /// Задать пароль оператора, ожидается password
    /// </summary>
    /// <returns>Результат выполнения метода</returns>
    protected int SetPassword()
    {
      string password;
      // Any exception, whether the key is missing or the value is not a string, leads to the
      // SysAdminPassword fallback rather than an error code.
      try
      {
        var jsonPassword = (JsonString)InOut["password"];
        password = jsonPassword.Value;
      }
      catch (Exception)
      {
        password = SysAdminPassword.ToString();
      }
      // An empty or whitespace-only password counts as success and is never sent to the device.
      if (password.Trim() == string.Empty)
      {
        return 0;
      }
      return SetPassword(password);
    }

    /// <summary>
    /// Открыть чек, ожидаются paymentMethod, isReturn, addInfo
    /// </summary>
    /// <returns>Результат выполнения метода</returns>
    protected int OpenCheck()
    {
      JsonNumber jsonNumber;
      int paymentMethod;
      bool isReturn;
      JsonArray jsonArray;
      // Only KeyNotFoundException becomes code 1000000, with its message stored as
      // error_description. A value of the wrong JSON type throws a cast exception that is not
      // caught here.
      try
      {
        jsonNumber = (JsonNumber)InOut["paymentMethod"];
        paymentMethod = (int)jsonNumber.Value;
        var jsonBoolean = (JsonBoolean)InOut["isReturn"];
        isReturn = jsonBoolean.Value;
        jsonArray = (JsonArray)InOut["addInfo"];
      }
      catch (KeyNotFoundException ex)
      {
        InOut.Add("error_description", ex.Message);
        return 1000000;
      }
      // The order number comes from addInfo and not from a top-level key, so a request without the
      // order-number entry opens the check with order number 0.
      var orderNum = ExtractOrderNum(jsonArray);
      return OpenCheck(paymentMethod, orderNum, isReturn);
    }
    /// <summary>
    /// Зарегистрировать продажу / возврат, ожидаются:
    /// name - наименование
    /// amount - количество
    /// price - цена
    /// discount - скидка
    /// discountType - тип скидки
    /// paymentMethod - способ оплаты
    /// </summary>
    /// <returns>Результат выполнения метода</returns>
    protected int SaleReturn()
    {
      JsonNumber jsonNumber;
      JsonString jsonString;
      string name;
      double amount;
      decimal price, discount;
      int discountType, paymentMethod;
      try
      {
        jsonString = (JsonString)InOut["name"];
        name = jsonString.Value;
        jsonNumber = (JsonNumber)InOut["amount"];
        // JSON numbers are converted through double before decimal, so price and discount carry
        // double rounding. For example, 0.1 stays 0.1 only because the decimal conversion rounds
        // to 15 significant digits.
        amount = (double)jsonNumber.Value;
        jsonNumber = (JsonNumber)InOut["price"];
        price = (decimal)(double)jsonNumber.Value;
        jsonNumber = (JsonNumber)InOut["discount"];
        discount = (decimal)(double)jsonNumber.Value;
        jsonNumber = (JsonNumber)InOut["discountType"];
        discountType = (int)jsonNumber.Value;
        jsonNumber = (JsonNumber)InOut["paymentMethod"];
        paymentMethod = (int)jsonNumber.Value;
      }
      catch (KeyNotFoundException ex)
      {
        InOut.Add("error_description", ex.Message);
        return 1000000;
      }
      return SaleReturn(name, amount, price, discount, discountType, paymentMethod);
    }

    /// <summary>
    /// Закрыть чек, ожидаются:
    /// paymentMethod - способ оплаты,
    /// cash - наличная оплата,
    /// sum - сумма чека,
    /// discount - скидка,
    /// discountType - тип скидки
    /// </summary>
    /// <returns>Результат выполнения метода</returns>
    protected int CloseCheck()
    {
      JsonNumber jsonValue;
      int paymentMethod, discountType;
      decimal cash, sum, discount;
      JsonArray jsonArray;
      try
      {
        jsonValue = (JsonNumber)InOut["paymentMethod"];
        paymentMethod = (int)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["cash"];
        cash = (decimal)(double)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["sum"];
        sum = (decimal)(double)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["discount"];
        discount = (decimal)(double)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["discountType"];
        discountType = (int)jsonValue.Value;
        jsonArray = (JsonArray)InOut["addInfo"];
      }
      catch (KeyNotFoundException ex)
      {
        InOut.Add("error_description", ex.Message);
        return 1000000;
      }
      return CloseCheck(paymentMethod, cash, sum, discount, discountType, jsonArray);
    }

    /// <summary>
    /// Prints a whole receipt from a single request: it reads the item list and totals, prints
    /// through the parameterized PrintBill, and then, for sales only, prints any EGAIS slips.
    /// </summary>
    protected int PrintBill()
    {
      JsonArray data;
      bool isReturn;
      decimal discount, cash;
      int discountType, paymentMethod;
      JsonArray addInfo;
      JsonNumber jsonValue;
      JsonBoolean jsonBoolValue;
      try
      {
        data = (JsonArray)InOut["data"];
        // isReturn takes precedence. isSale is used only when isReturn is absent and is inverted,
        // so isSale=false means a return. If both are missing, the thrown KeyNotFoundException is
        // caught below like any missing key.
        if (InOut.ContainsKey("isReturn"))
        {
          jsonBoolValue = (JsonBoolean)InOut["isReturn"];
          isReturn = jsonBoolValue.Value;
        }
        else
        if (InOut.ContainsKey("isSale"))
        {
          jsonBoolValue = (JsonBoolean)InOut["isSale"];
          isReturn = !jsonBoolValue.Value;
        }
        else
        {
          throw new KeyNotFoundException();
        }
        jsonValue = (JsonNumber)InOut["discount"];
        discount = (decimal)(double)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["discountType"];
        discountType = (int)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["cash"];
        cash = (decimal)(double)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["paymentMethod"];
        paymentMethod = (int)jsonValue.Value;
        addInfo = (JsonArray)InOut["addInfo"];
      }
      catch (KeyNotFoundException ex)
      {
        InOut.Add("error_description", ex.Message);
        return 1000000;
      }
      // When EGAIS data accompanies the receipt, this flag is put into InOut before printing,
      // where a concrete register implementation can read it while printing the receipt.
      if (InOut.ContainsKey("egaisData"))
      {
        InOut["print_session_and_logic_number"] = (JsonBoolean)true;
      }

      var errorCode = PrintBill(data, isReturn, discount, discountType, cash, paymentMethod, addInfo);
      if (errorCode != 0)
      {
        return errorCode;
      }

      // The EGAIS step runs only after the receipt has printed without error, and never for
      // returns. With no EGAIS data in InOut it returns 0.
      if (!isReturn)
      {
        // print egais bill after success receipt 
        errorCode = this.PrintEgaisBill();
      }

      return errorCode;
    }

    /// <summary>
    /// Runs the full check sequence: open with the order number, register each item, then close.
    /// The first nonzero code is returned at once, and the steps after it are skipped.
    /// </summary>
    protected int PrintBill(
      JsonArray data,
      bool isReturn,
      decimal discount,
      int discountType,
      decimal cash,
      int paymentMethod,
      JsonArray addInfo
    )
    {
      // sum is accumulated here rather than taken from the request, so the close uses the total of
      // the lines actually registered.
      int errorCode = 0;
      decimal sum = 0.0M;
      var orderNum = ExtractOrderNum(addInfo);
      errorCode = OpenCheck(paymentMethod, orderNum, isReturn);
      if (errorCode != 0)
      {
        return errorCode;
      }
      for (int i = 0; i < data.Count; ++i)
      {
        var obj = (JsonObject)data[i];
        // Item names use ToString of the JSON value, not a JsonString cast, so a non-string
        // FullName is still accepted in its text form.
        var name = obj["FullName"].ToString();
        var countObj = (JsonNumber)obj["Count"];
        var count = (double)countObj.Value;
        var priceObj = (JsonNumber)obj["Price"];
        var price = (decimal)(double)priceObj.Value;
        // Returns force each quantity negative whatever sign was sent, so 2 and -2 both become -2.
        // Sales pass the quantity through unchanged.
        if (isReturn)
        {
          count = -Math.Abs(count);
        }

        // Items are registered without a per-line discount. The discount from the request applies
        // only to the whole check, in CloseCheck.
        errorCode = SaleReturn(name, count, price, 0, 0, paymentMethod);
        if (errorCode != 0)
        {
          return errorCode;
        }
        // Example: items at 100 x 2 and 50 x 1 give a sum of 250. As a return the counts become -2
        // and -1, so the sum is -250.
        sum += price * (decimal)count;
      }
      // A cash amount of 0 means "pay exactly the total", so the computed sum is passed as cash.
      if (cash == 0)
      {
        cash = sum;
      }

      errorCode = CloseCheck(paymentMethod, cash, sum, discount, discountType, addInfo);
      if (errorCode != 0)
      {
        return errorCode;
      }

      return errorCode;
    }

    /// <summary>
    /// Prints one EGAIS slip per object in order. It stops at the first failure, so slips already
    /// printed stay printed; an empty array returns 0.
    /// </summary>
    protected int PrintEgaisBill(JsonArray arr)
    {
      int errorCode = 0;
      for (int i = 0; i < arr.Count; ++i)
      {
        var obj = (JsonObject)arr[i];
        errorCode = PrintEgaisBill(obj);
        if (errorCode != 0)
        {
          return errorCode;
        }
      }
      return errorCode;
    }

    /// <summary>
    /// Organisation data, url and the qds_imprint array come from the given object, but
    /// check_number always comes from InOut. This holds even when the object is an element of
    /// egaisDataArray.
    /// </summary>
    protected int PrintEgaisBill(JsonObject obj)
    {
      string orgName, inn, kpp, url;
      JsonArray qds;
      int check_number;
      try
      {
        var jsonStr = (JsonString)obj["orgName"];
        orgName = jsonStr.Value;
        jsonStr = (JsonString)obj["inn"];
        inn = jsonStr.Value;
        jsonStr = (JsonString)obj["kpp"];
        kpp = jsonStr.Value;
        var jsonValue = (JsonNumber)InOut["check_number"];
        check_number = (int)jsonValue.Value;
        jsonStr = (JsonString)obj["url"];
        url = jsonStr.Value;
        var jsonArr = (JsonArray)obj["qds_imprint"];
        qds = jsonArr;
      }
      catch (KeyNotFoundException ex)
      {
        InOut.Add("error_description", ex.Message);
        return 1000000;
      }

      // The slip string is built by concatenating the converted items in array order, with no
      // separators.
      string qdsStr = string.Empty;
      for (var i = 0; i < qds.Count; i++)
      {
        var item = qds[i];
        string curStr;
        // Integer items become two-digit uppercase hex, e.g. 10 gives "0A"; string items are only
        // upper-cased and appended as is.
        if (item.JsonTypeCode == JsonTypeCode.Number)
        {
          var curInt = (int)((JsonNumber)item).Value;
          curStr = curInt.ToString("X2");
        }
        else
        {
          curStr = ((JsonString)item).Value;
        }
        qdsStr += curStr.ToUpper();
      }

      return PrintEgaisBill(orgName, inn, kpp, check_number, url, qdsStr);
    }

    /// <summary>
    /// Chooses where the EGAIS data lives. After a receipt (any other Command) it reads
    /// egaisDataArray, which is preferred, or egaisData from InOut. When routed directly as
    /// PrintEgaisBill, InOut itself holds the slip fields.
    /// </summary>
    protected int PrintEgaisBill()
    {
      var cmdName = "PrintEgaisBill";
      if (this.Command != cmdName)
      {
        JsonArray arr;
        IJsonType value;
        if (this.InOut.ContainsKey("egaisDataArray"))
        {
          value = this.InOut["egaisDataArray"];
        }
        else if (this.InOut.ContainsKey("egaisData"))
        {
          value = this.InOut["egaisData"];
        }
        else
        {
          // No EGAIS data is not an error: the receipt already printed counts as the result.
          return 0;
        }
        // A single object is wrapped in a new one-element array, so both keys go through the same
        // loop.
        if (value.JsonTypeCode == JsonTypeCode.Object)
        {
          arr = new JsonArray();
          arr.Add((JsonObject)value);
        }
        else
        {
          arr = (JsonArray)value;
        }
        return this.PrintEgaisBill(arr);
      }
      else
      {
        return this.PrintEgaisBill(InOut);
      }
    }

    /// <summary>
    /// Prints several receipts from the bills array. Each bill needs data, isReturn, cash and
    /// paymentMethod. Bills are printed without a check discount and with empty addInfo, so each
    /// opens with order number 0.
    /// </summary>
    protected int PrintSetOfBills()
    {
      JsonArray bills;
      try
      {
        bills = (JsonArray)InOut["bills"];
      }
      catch (KeyNotFoundException ex)
      {
        InOut.Add("error_description", ex.Message);
        return 1000000;
      }
      int errorCode = 0;
      for (int i = 0; i < bills.Count; ++i)
      {
        JsonObject bill;
        JsonArray arr;
        JsonNumber jsonValue;
        JsonBoolean jsonBoolValue;
        decimal cash;
        int paymentMethod;
        bool isReturn;
        try
        {
          bill = (JsonObject)bills[i];
          arr = (JsonArray)bill["data"];
          jsonBoolValue = (JsonBoolean)bill["isReturn"];
          isReturn = jsonBoolValue.Value;
          jsonValue = (JsonNumber)bill["cash"];
          cash = (decimal)(double)jsonValue.Value;
          jsonValue = (JsonNumber)bill["paymentMethod"];
          paymentMethod = (int)jsonValue.Value;

        }
        catch (KeyNotFoundException ex)
        {
          InOut.Add("error_description", ex.Message);
          return 1000000;
        }
        // A failure in any bill ends the loop, and the bills before it stay printed. An empty
        // bills array prints nothing and returns 0.
        errorCode = PrintBill(arr, isReturn, 0, 0, cash, paymentMethod, new JsonArray());
        if (errorCode != 0)
        {
          return errorCode;
        }
        // Waits for the printer after each successful bill before starting the next. The base
        // WaitForPrinting returns 0 at once, so only a concrete register that overrides it
        // actually waits.
        errorCode = WaitForPrinting();
        if (errorCode != 0)
        {
          return errorCode;
        }
      }
      return errorCode;
    }

    /// <summary>
    /// Внесение, ожидается sum
    /// </summary>
    /// <returns>Результат выполнения метода</returns>
    protected int CashIncome()
    {
      decimal sum;
      try
      {
        var jsonValue = (JsonNumber)InOut["sum"];
        sum = (decimal)(double)jsonValue.Value;
      }
      catch (Exception)
      {
        return 1000008;
      }
      // Zero and negative deposits are rejected before the device is called; for example, 0 and -5
      // both return 1000010.
      if (sum <= 0.0M)
        return 1000010;
      return CashIncome(sum);
    }

    /// <summary>
    /// Изъятие, ожидается sum
    /// </summary>
    /// <returns>Результат выполнения метода</returns>
    protected int CashOutcome()
    {
      decimal sum;
      try
      {
        var jsonValue = (JsonNumber)InOut["sum"];
        sum = (decimal)(double)jsonValue.Value;
      }
      catch (Exception)
      {
        return 1000009;
      }
      // Same rule as for deposits: a withdrawal of 0 or less returns 1000011 and never reaches the
      // device.
      if (sum <= 0.0M)
        return 1000011;
      return CashOutcome(sum);
    }

    /// <summary>
    /// Печать отчета, ожидается report_type
    /// </summary>
    /// <returns>Результат выполнения метода</returns>
    protected int PrintReport()
    {
      int reportType;
      try
      {
        // The report type is passed through unchecked; whether a value is supported is left to the
        // concrete PrintReport.
        var jsonValue = (JsonNumber)InOut["report_type"];
        reportType = (int)jsonValue.Value;
      }
      catch (Exception)
      {
        return 1000012;
      }
      return PrintReport(reportType);
    }

    /// <summary>
    /// Получить серийный номер 
    /// </summary>
    /// <returns>Результат выполнения метода</returns>
    protected int GetSerialNumber()
    {
      string serialNumber;
      int errorCode = GetSerialNumber(out serialNumber);
      if (errorCode != 0)
      {
        return errorCode;
      }
      InOut.Add("serial", serialNumber);
      return errorCode;
    }

    /// <summary>
    /// Получить РНМ 
    /// </summary>
    /// <returns>Результат выполнения метода</returns>
    protected int GetRegNumber()
    {
      string regNumber;
      int errorCode = GetRegNumber(out regNumber);
      if (errorCode != 0)
      {
        return errorCode;
      }
      InOut.Add("RNM", regNumber);
      return errorCode;
    }

    protected int GetInn()
    {
      string inn;
      int errorCode = GetInn(out inn);
      if (errorCode != 0)
      {
        return errorCode;
      }
      // Leading zeros are dropped, so "0012345678" is stored as "12345678"; a value of only zeros
      // becomes an empty string.
      InOut.Add("INN", inn.TrimStart('0'));
      return errorCode;
    }

    protected int GetSum()
    {
      decimal sum;
      int errorCode = GetSum(out sum);
      if (errorCode != 0)
      {
        return errorCode;
      }
      // The decimal register total is stored as a double, because the JSON result holds numbers as
      // doubles.
      InOut.Add("sum", (double)sum);
      return errorCode;
    }

    protected int GetPaymentKinds()
    {
      JsonArray paymentKinds;
      int errorCode = GetPaymentKinds(out paymentKinds);
      if (errorCode != 0)
      {
        return errorCode;
      }
      // Writes through the backing field; it is the same object the InOut getter returns.
      _InOut.Add("paymentKinds", paymentKinds);
      return errorCode;
    }

    protected int SetPaymentKinds()
    {
      JsonArray paymentKinds;
      try
      {
        // The payment kinds are read from the captions key, not from paymentKinds, the key
        // GetPaymentKinds writes.
        paymentKinds = (JsonArray)InOut["captions"];
      }
      catch (KeyNotFoundException ex)
      {
        InOut.Add("error_description", ex.Message);
        return 1000000;
      }
      return SetPaymentKinds(paymentKinds);
    }

    protected int SetDateTime()
    {
      int day, month, year, hour, min, sec;
      try
      {
        var jsonValue = (JsonNumber)InOut["day"];
        day = (int)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["month"];
        month = (int)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["year"];
        year = (int)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["hour"];
        hour = (int)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["min"];
        min = (int)jsonValue.Value;
        jsonValue = (JsonNumber)InOut["sec"];
        sec = (int)jsonValue.Value;
      }
      catch (KeyNotFoundException ex)
      {
        InOut.Add("error_description", ex.Message);
        return 1000000;
      }
      // The six parts are passed through without range checks; validating them is left to the
      // device call.
      return SetDateTime(day, month, year, hour, min, sec);
    }

    protected int GetDateTime()
    {
      var obj = new JsonObject();
      DateTime dt;
      int errorCode = GetDateTime(out dt);
      if (errorCode != 0)
      {
        return errorCode;
      }
      obj.Add("day", dt.Day);
      obj.Add("month", dt.Month);
      obj.Add("year", dt.Year);
      obj.Add("hour", dt.Hour);
      obj.Add("min", dt.Minute);
      obj.Add("sec", dt.Second);
      // The parts are added as a nested date_time object whose keys mirror the ones SetDateTime
      // expects at the top level.
      InOut.Add("date_time", obj);
      return errorCode;

    }

    protected int GetBaudRate()
    {
      int baudRate;
      int errorCode = GetBaudRate(out baudRate);
      if (errorCode != 0)
      {
        return errorCode;
      }
      InOut.Add("baud_rate", baudRate);

      return errorCode;
    }

    protected int SetBaudRate()
    {
      int newRate;
      try
      {
        var jsonValue = (JsonNumber)InOut["new_rate"];
        newRate = (int)jsonValue.Value;
      }
      catch (KeyNotFoundException ex)
      {
        InOut.Add("error_description", ex.Message);
        return 1000000;
      }
      return SetBaudRate(newRate);
    }

    protected int GetCuttingType()
    {
      int cuttingType;
      int errorCode = GetCuttingType(out cuttingType);
      if (errorCode != 0)
      {
        return errorCode;
      }
      InOut.Add("cutting_type", cuttingType);

      return errorCode;
    }

    protected int SetCuttingType()
    {
      int cuttingType;
      try
      {
        var jsonValue = (JsonNumber)InOut["cutting_type"];
        cuttingType = (int)jsonValue.Value;
      }
      catch (KeyNotFoundException ex)
      {
        InOut.Add("error_description", ex.Message);
        return 1000000;
      }
      // Only 0, 1 and 2 are accepted; any other value returns 1000015 before the device is called.
      if (cuttingType != 0 && cuttingType != 1 && cuttingType != 2)
      {
        return 1000015;
      }
      return SetCuttingType(cuttingType);
    }

    protected int IsFiscalMode()
    {
      bool? isFiscal;
      int errorCode = IsFiscalMode(out isFiscal);
      if (errorCode != 0)
      {
        return errorCode;
      }
      // The implementation must set a non-null value whenever it returns 0, because Value on a
      // null bool? throws InvalidOperationException.
      InOut.Add("is_fiscal", isFiscal.Value);
      return errorCode;
    }

    /// <summary>
    /// Decides whether a new document can be opened, in two stages. It first checks the session
    /// state, then asks the device only if that check does not already rule it out. Both paths
    /// write can_open_doc and unability_reason.
    /// </summary>
    protected int CanOpenDocument()
    {
      bool? canOpen;
      bool? runOut24Hours;
      string description;
      // The first out parameter of GetSessionState is the session-open flag, stored here as
      // canOpen.
      int errorCode = GetSessionState(out canOpen, out runOut24Hours, out description);
      if (errorCode != 0)
      {
        return errorCode;
      }
      // An open session that has run past 24 hours blocks new documents: can_open_doc becomes
      // false and the session description becomes the reason.
      bool needReportAndResetSession = canOpen.Value && runOut24Hours.Value;
      if (needReportAndResetSession)
      {
        InOut.Add("can_open_doc", !needReportAndResetSession);
        InOut.Add("unability_reason", description);
      }
      else
      {
        bool? tmpCanOpen = null;
        errorCode = CanOpenDocument(out tmpCanOpen, out description);
        if (errorCode != 0)
        {
          // On failure tmpCanOpen may still be null; then the document is reported as not openable.
          InOut.Add("can_open_doc", tmpCanOpen ?? false);
          // When the device query fails, a fixed reason replaces the device description, and the
          // device error code is still returned.
          InOut.Add("unability_reason", "Не удалось \r\nопределить возможность открытия документа на ККМ");
          return errorCode;
        }
        InOut.Add("can_open_doc", tmpCanOpen.Value);
        InOut.Add("unability_reason", description);
      }
      return errorCode;
    }

    /// <summary>
    /// On success writes all three session fields. As in IsFiscalMode, both flags must be non-null
    /// when the call returns 0.
    /// </summary>
    protected int GetSessionState()
    {
      bool? sessionOpen;
      bool? runOut24Hours;
      string description;
      int errorCode = GetSessionState(out sessionOpen, out runOut24Hours, out description);
      if (errorCode != 0)
      {
        return errorCode;
      }
      InOut.Add("session_open", sessionOpen.Value);
      InOut.Add("run_out_24_hours", runOut24Hours.Value);
      InOut.Add("session_state_description", description);
      return errorCode;
    }

    /// <summary>
    /// Turns an error code into text in error_description. Codes listed in CommonErrorCodes get
    /// fixed messages, and all other codes go to the concrete GetErrorDescription.
    /// </summary>
    public void SetErrorDescription(int errCode)
    {
      string desc;
      switch ((CommonErrorCodes)errCode)
      {
        case CommonErrorCodes.KeyNotFoundException:
          // This code leaves error_description untouched, so whatever text is already there stays.
          return;
        case CommonErrorCodes.DiscountExceedsSum:
          desc = "Размер скидки превышает сумму наименования";
          break;
        case CommonErrorCodes.DiscountExceeds100:
          desc = "Размер скидки превышает 100%";
          break;
        case CommonErrorCodes.CantOpenCashDrawer:
          desc = "Не удалось открыть денежный ящик";
          break;
        case CommonErrorCodes.SetIncorrectDateTime:
          desc = "Произведена попытка задать в ККМ дату \r\nменьшую, чем дата последней записи в фискальной памяти. Задайте правильную дату";
          break;
        case CommonErrorCodes.UnsupportedReport:
          desc = "Переданный тип \r\nотчёта не поддерживается в текущей версии DeviceService";
          break;
        case CommonErrorCodes.PasswordIsNotInteger:
          desc = "Пароль должен быть целым числом";
          break;
        case CommonErrorCodes.ComPortIsNotSet:
          desc = "Не задан порт для подключения ККМ";
          break;
        case CommonErrorCodes.IncorrectIncomeSum:
          desc = "Не задана сумма внесения";
          break;
        case CommonErrorCodes.IncorrectOutcomeSum:
          desc = "Не задана сумма изъятия";
          break;
        case CommonErrorCodes.IncomeSumNotExceeds0:
          desc = "Нельзя внести / изъять отрицательную или нулевую сумму";
          break;
        case CommonErrorCodes.OutcomeSumNotExceeds0:
          desc = "Нельзя изъять отрицательную или нулевую сумму";
          break;
        case CommonErrorCodes.ReportTypeIsNotSet:
          desc = "Не задан тип отчёта";
          break;
        case CommonErrorCodes.NoConnectionWithKkm:
          desc = "Нет связи с устройством";
          break;
        case CommonErrorCodes.IncorrectTypeOfCutting:
          desc = "Указан неверный тип отрезки";
          break;
        case CommonErrorCodes.MethodIsNotSupported:
          desc = "Метод не поддерживается \r\nв текущей версии драйвера или модели оборудования";
          break;
        case CommonErrorCodes.IncorrectWidthOfBarCode:
          desc = "Неверная ширина штрих-кода";
          break;
        case CommonErrorCodes.IncorrectHeightOfBarCode:
          desc = "Неверная высота штрих-кода";
          break;
        case CommonErrorCodes.UnknownCommand:
          desc = "Неизвестная команда";
          break;
        case CommonErrorCodes.NeedToCloseSession:
          desc = "Для выполнения этой команды \r\nнеобходимо закрыть смену";
          break;
        default:
          desc = this.GetErrorDescription(errCode);
          break;
      }
      // Uses indexer assignment, so it replaces any error_description already present rather than
      // adding a second one.
      _InOut["error_description"] = new JsonString(desc);
    }

    protected abstract string GetErrorDescription(int errCode);

    /// <summary>
    /// Проверка подлючения ККМ
    /// </summary>
    /// <returns></returns>
    protected virtual int CheckConnection()
    {
      return 0;
    }

    protected virtual int ContinuePrint()
    {
      return 0;
    }

    protected virtual int WaitForPrinting()
    {
      // The base version returns at once. PrintSetOfBills calls it between bills, so an override
      // that really waits is what spaces them out.
      return 0;
    }

  }
}
