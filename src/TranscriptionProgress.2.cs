using System;

namespace Transcribe2Text;

/// <summary>
/// Progress as recording time processed so far out of the recording's total length.
/// </summary>
public readonly record struct TranscriptionProgress(TimeSpan Processed, TimeSpan Total);
