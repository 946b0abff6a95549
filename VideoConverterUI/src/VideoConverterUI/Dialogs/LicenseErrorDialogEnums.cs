namespace VideoConverterUI.Dialogs
{
    public enum LicenseErrorDialogKind
    {
        Startup = 0,
        Convert = 1,
        Merge = 2,
        Error = 3,
    }

    /// <summary>
    /// Selects the message shown. AbusedRepeat matches the server status of the same name.
    /// </summary>
    public enum LicenseErrorDialogMode
    {
        TrialLeft = 0,
        TrialConvert = 1,
        TrialMerge = 2,
        TrialExpired = 3,
        SubscriptionExpired = 4,
        SubscriptionPastDueDate = 5,
        AbusedRepeat = 6,
    }

    public enum LicenseErrorDialogResult
    {
        Unhandled = 0,
        Continue = 1,
        Exit = 2,
        Retry = 3,
        /// <summary>
        /// No dialog mode fits the error: the caller shows the licence error message, with its
        /// diagnostics.
        /// </summary>
        Diagnostics = 4,
    }
}
