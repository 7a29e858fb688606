using AVFoundation;

namespace Transcribe2Text;

public sealed class MacAudioPlaybackService : IAudioPlaybackService
{
    private AVAudioPlayer? player;

    public bool IsLoaded { get; private set; }
    public bool IsPlaying { get; private set; }

    /// <summary>
    /// Stops before disposing so playback ends first; clearing the field lets the next load start
    /// fresh.
    /// </summary>
    private void UnloadCore()
    {
        player?.Stop();
        player?.Dispose();
        player = null;
    }
}
