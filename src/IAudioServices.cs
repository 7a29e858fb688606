namespace Transcribe2Text;

public interface IAudioRecorderService
{
    Task StartRecordingAsync();

    /// <summary>
    /// The recorded WAV's path, or null when nothing was recorded.
    /// </summary>
    Task<string?> StopRecordingAsync();
}

public interface IAudioPlaybackService
{
    bool IsLoaded { get; }
    bool IsPlaying { get; }
    TimeSpan Position { get; }
    TimeSpan Duration { get; }

    Task<bool> TryPrepareAsync(string? path);
    Task PauseAsync();
    Task ResumeAsync();
    Task SeekAsync(TimeSpan position);
    Task StopAsync();
}
