namespace Transcribe2Text;

/// <summary>
/// Progress as recording time processed so far out of the recording's total length. Both values
/// are durations of audio, not wall-clock time; readonly, so a report never changes after creation.
/// </summary>
public readonly record struct TranscriptionProgress(
    TimeSpan Processed,
    TimeSpan Total);
