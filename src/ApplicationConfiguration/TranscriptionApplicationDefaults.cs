namespace Transcribe2Text.ApplicationConfiguration;

public static class TranscriptionApplicationDefaults
{
    /// <summary>
    /// FFmpeg gets this many minutes, plus FFmpegDurationTimeoutMultiplier seconds for each second of
    /// audio, before its conversion is stopped.
    /// </summary>
    public const int FFmpegTimeoutMinutes = 2;
    public const double FFmpegDurationTimeoutMultiplier = 1.5;
}
