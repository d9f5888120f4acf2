namespace Plugin.DeviceService.DevicesImpl.Kkm
{
    /// <summary>
    /// Error codes that every driver shares; IKkm.SetErrorDescription describes them, the
    /// drivers describe their own codes.
    /// </summary>
    internal enum CommonErrorCodes
    {
        KeyNotFoundException = 1000000,
        DiscountExceedsSum = 1000001,
        DiscountExceeds100 = 1000002,
        CantOpenCashDrawer = 1000003,
        SetIncorrectDateTime = 1000004,
        UnsupportedReport = 1000005,
        PasswordIsNotInteger = 1000006,
        ComPortIsNotSet = 1000007,
        IncorrectIncomeSum = 1000008,
        IncorrectOutcomeSum = 1000009,
        IncomeSumNotExceeds0 = 1000010,
        OutcomeSumNotExceeds0 = 1000011,
        ReportTypeIsNotSet = 1000012,
        NoConnectionWithKkm = 1000013,
        IncorrectTypeOfCutting = 1000015,
        MethodIsNotSupported = 1000016,
        IncorrectWidthOfBarCode = 1000017,
        IncorrectHeightOfBarCode = 1000018,
        UnknownCommand = 1000019,
        NeedToCloseSession = 1000020,
    }

    /// <summary>
    /// The result code of a driver call that went well.
    /// </summary>
    internal static class ErrorProvider
    {
        public const int OK = 0;
    }
}
