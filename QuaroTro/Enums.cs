namespace QuaroTro
{
    /// <summary>
    /// The Office format a server or OCR conversion produces: Word gives .docx, Excel gives .xlsx.
    /// </summary>
    internal enum OfficeConversionTarget
    {
        Word,
        Excel
    }

    /// <summary>
    /// The button pressed in OfficeEntitlementDialog; Cancel is the default, so closing the
    /// window any other way cancels.
    /// </summary>
    internal enum OfficeEntitlementChoice
    {
        Cancel,
        ConvertAvailable,
        BuyMore
    }

    /// <summary>
    /// The button pressed in OfficeOcrDialog; None stays when the window is closed without one.
    /// </summary>
    internal enum OfficeOcrChoice
    {
        None,
        UseOcr,
        Download,
        ContinueWithoutOcr
    }

    /// <summary>
    /// What the crash helper is told happened; None means no signal has been written yet.
    /// </summary>
    internal enum CrashTrigger
    {
        None = 0,
        Dispatcher,
        AppDomain,
        Startup,
        Native,
        CleanExit,
        AbnormalExit
    }
}
