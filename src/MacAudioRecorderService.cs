using AVFoundation;

namespace Transcribe2Text;

public class MacAudioRecorderService : IAudioRecorderService
{
    private AVAudioRecorder? recorder;
    private string? wavPath;
    private AVAudioSession? audioSession;

    /// <summary>
    /// Stops before disposing so the recording ends first; clearing the field lets a new recording
    /// start fresh.
    /// </summary>
    private void StopAndDisposeRecorder()
    {
        recorder?.Stop();
        recorder?.Dispose();
        recorder = null;
    }
}
