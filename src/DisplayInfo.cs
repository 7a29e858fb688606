namespace Transcribe2Text;

public static class DisplayInfo
{
    public const string AppName = "Transcribe2Text";
    public const string AppRepositoryUrl = "https://github.com/vendor-example/Transcribe2Text";

    /// <summary>
    /// The release asset that an update downloads.
    /// </summary>
    public const string UpdateFileName = "Transcribe2Text.dmg";
}
