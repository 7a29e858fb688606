namespace Transcribe2Text;

/// <summary>
/// Both values are durations of audio, not wall-clock time.
/// </summary>
public readonly record struct TranscriptionProgress(
    TimeSpan Processed,
    TimeSpan Total);
