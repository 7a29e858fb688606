using NAudio.Wave;
using UIKit;

namespace Transcribe2Text;

/// <summary>
/// One place the transcription audio was kept before Whisper read it; the first that still
/// exists is the one copied.
/// </summary>
public sealed record TemporaryTranscriptionAudioAttempt(string Path);

public static class TranscriptionSessionMaintenance
{
    public static void CancelAndDispose(CancellationTokenSource? source)
    {
        if (source is null)
            return;

        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already finished and disposed by its run.
        }

        source.Dispose();
    }

    /// <summary>
    /// The WAV's length in seconds; 0 when the file is not a readable WAV.
    /// </summary>
    public static double TryReadWaveDurationSeconds(string path)
    {
        try
        {
            using var reader = new WaveFileReader(path);
            return reader.TotalTime.TotalSeconds;
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Moves the transcribed audio out of temporary storage into the session folder, for playback.
    /// When that fails or is cancelled the temporary file is still removed and the document says so.
    /// </summary>
    public static async Task<bool> SaveCurrentTranscriptionAudioAsync(
        TranscriptionDocument? document,
        CancellationToken cancellationToken,
        IReadOnlyList<TemporaryTranscriptionAudioAttempt>? preferredAttempts = null)
    {
        if (document is null)
            return false;

        var source = (preferredAttempts ?? [new TemporaryTranscriptionAudioAttempt(document.OriginalPath)])
            .Select(attempt => attempt.Path)
            .FirstOrDefault(File.Exists);
        if (source is null)
            return false;

        var saved = await SaveTranscriptionAudioCopyAsync(document, Path.GetExtension(source), () => File.OpenRead(source), cancellationToken, showProgress: false);
        File.Delete(source);

        document.AudioRemovedAfterProcessing = !saved;
        return saved;
    }

    /// <summary>
    /// Writes the stream as the session's audio copy and points the document at it.
    /// </summary>
    public static async Task<bool> SaveTranscriptionAudioCopyAsync(
        TranscriptionDocument? document,
        string? extensionLabel,
        Func<Stream> openRead,
        CancellationToken cancellationToken,
        bool showProgress)
    {
        if (document is null)
            return false;

        var folder = TemporaryAudioLifecycle.GetSessionAudioDirectory();
        var target = Path.Combine(folder, $"{document.SuggestedOutputFileName}-{DateTime.Now:HHmmss}{extensionLabel ?? ".wav"}");
        try
        {
            await using (var input = openRead())
            await using (var output = File.Create(target))
            {
                await input.CopyToAsync(output, cancellationToken);
            }

            if (showProgress)
                LicenseLog.Info("Transcription audio copy saved.", ("path", target));

            document.OriginalPath = target;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            File.Delete(target);
            return false;
        }
    }

    /// <summary>
    /// When the page closes, the recording and the kept audio copy of its session are deleted.
    /// </summary>
    public static Task ScheduleLooseTranscriptionWaveCleanupAsync(string? lastRecordedFile, string? transcriptionAudioPath) =>
        Task.Run(() =>
        {
            foreach (var path in new[] { lastRecordedFile, transcriptionAudioPath })
            {
                try
                {
                    if (path is not null && File.Exists(path))
                        File.Delete(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    LicenseLog.Warning("Loose transcription audio could not be deleted.", ("exceptionType", ex.GetType().FullName));
                }
            }
        });

    /// <summary>
    /// The Mac's general pasteboard; false when the text could not be placed there.
    /// </summary>
    public static bool CopyTranscriptToMacClipboard(string text)
    {
        UIPasteboard.General.String = text;
        return UIPasteboard.General.String == text;
    }
}
