using System.Diagnostics.CodeAnalysis;

namespace Transcribe2Text;

public static class AudioPlaybackTimeCalculator
{
    /// <summary>
    /// The segment whose time span holds the position (start inclusive, end exclusive); false
    /// when the position falls outside every segment.
    /// </summary>
    public static bool TryGetActiveSegmentIndex(TimeSpan position, IReadOnlyList<TranscriptionSegment> segments, [NotNullWhen(true)] out int? index)
    {
        for (var i = 0; i < segments.Count; i++)
        {
            if (position >= segments[i].Start && position < segments[i].End)
            {
                index = i;
                return true;
            }
        }

        index = null;
        return false;
    }
}
