/*
 * Enumerations with explicit integer values: result codes for statistics calls, settings-dialog
 * close and tab options, splash stages, usage actions and limitation kinds. Fixed values keep each
 * member's number unchanged if members are reordered or inserted.
 */
namespace VideoConverterUI
{
    /// <summary>
    /// Shares codes 0–2 with AddUsageStatResults and adds Error = 3.
    /// </summary>
    public enum AddCommonStatResults
    {
        Success = 0,
        InvalidData = 1,
        LicenceNotFound = 2,
        Error = 3,
    }

    public enum AddUsageStatResults
    {
        Success = 0,
        InvalidData = 1,
        LicenceNotFound = 2,
    }

    public enum OnSettingCloseMode
    {
        Nothing = 0,
        RestartApp = 1,
        UpdateApp = 2,
    }

    public enum SendStatRes
    {
        Success = 0,
        NetworkError = 1,
        ParseError = 2,
    }

    public enum SettingsDialogTabOption
    {
        None = 0,
        SendReport = 1,
    }

    public enum SplashState
    {
        Init = 0,
        CheckUpdates = 1,
        CheckLicense = 2,
        Load = 3,
        Done = 4,
    }

    public enum UsageStatAction
    {
        AppRun = 0,
        AddVideo = 1,
        Watermark = 2,
        Filter = 3,
        CustomFilter = 4,
        Subtitles = 5,
        Crop = 6,
        Speed = 7,
        Clip = 8,
        Convert = 9,
        LosslessConvert = 10,
        Merge = 11,
    }

    public enum VCLimitation
    {
        OneThirdConversion = 0,
        FBWatermark = 1,
    }
}
