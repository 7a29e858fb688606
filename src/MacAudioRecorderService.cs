/*
 * Records microphone audio to a WAV file in the recording folder. StartRecordingAsync discards any
 * recorder still open, activates the shared audio session for play-and-record and starts a new
 * AVAudioRecorder. StopRecordingAsync stops it, deactivates the session and returns the file path,
 * or null when no audio was captured.
 */
using AudioToolbox;
using AVFoundation;
using Foundation;

namespace Transcribe2Text;

public class MacAudioRecorderService : IAudioRecorderService
{
    private AVAudioRecorder? recorder;
    private string? wavPath;
    private AVAudioSession? audioSession;

    /// <summary>
    /// Records a 16 kHz mono 16-bit WAV, the format Whisper takes, into the temporary audio folder.
    /// </summary>
    public Task StartRecordingAsync()
    {
        StopAndDisposeRecorder();

        audioSession = AVAudioSession.SharedInstance();
        // SetActive runs only when SetCategory returned no error, so the first failure is the one
        // reported.
        var error = audioSession.SetCategory(AVAudioSessionCategory.PlayAndRecord) ?? audioSession.SetActive(true);
        if (error is not null)
            throw new InvalidOperationException(error.LocalizedDescription);

        // The file name carries the local start time, to the second.
        wavPath = Path.Combine(TemporaryAudioLifecycle.GetRecordingDirectory(), $"recording-{DateTime.Now:yyyyMMdd-HHmmss}.wav");
        var settings = new AudioSettings
        {
            Format = AudioFormatType.LinearPCM,
            SampleRate = 16000,
            NumberChannels = 1,
            LinearPcmBitDepth = 16,
            LinearPcmBigEndian = false,
            LinearPcmFloat = false,
        };

        recorder = AVAudioRecorder.Create(NSUrl.FromFilename(wavPath), settings, out error);
        // A recorder that is created but refuses to record also throws; the error from Create may
        // be null then, so a fixed message is used.
        if (recorder is null || !recorder.Record())
            throw new InvalidOperationException(error?.LocalizedDescription ?? "The recorder could not start.");

        return Task.CompletedTask;
    }

    public Task<string?> StopRecordingAsync()
    {
        // The path is taken before the reset so it can still be returned.
        var path = wavPath;
        StopAndDisposeRecorder();
        audioSession?.SetActive(false);
        wavPath = null;

        // A WAV holding only its 44-byte header has no audio.
        return Task.FromResult(path is not null && File.Exists(path) && new FileInfo(path).Length > 44 ? path : null);
    }

    private void StopAndDisposeRecorder()
    {
        recorder?.Stop();
        recorder?.Dispose();
        recorder = null;
    }
}
