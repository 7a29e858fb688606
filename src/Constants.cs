namespace Transcribe2Text;

public static class Constants
{
    public const string MainWindowUrl = "/transcribe";
    public const string StartupUrl = "/";
    public const string LicenseUrl = "/license";

    /// <summary>
    /// The app's own folder inside the platform's cache and data folders.
    /// </summary>
    public const string DataFolder = "Transcribe2Text";

    /// <summary>
    /// The file name of the model that Startup downloads.
    /// </summary>
    public const string WhisperModel = "ggml-small.en.bin";
}
