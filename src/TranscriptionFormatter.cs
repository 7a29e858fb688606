namespace Transcribe2Text;

public sealed record TranscriptionSegment(string Text, TimeSpan Start, TimeSpan End);

public sealed class TranscriptionDocument
{
    private readonly IReadOnlyList<TranscriptionSegment> segments;

    /// <summary>
    /// Trims each segment and drops any that are blank after trimming, so a "  " segment is never
    /// kept.
    /// </summary>
    public TranscriptionDocument(IEnumerable<TranscriptionSegment> segments)
    {
        this.segments = segments
            .Select(segment => segment with { Text = segment.Text.Trim() })
            .Where(segment => segment.Text.Length > 0)
            .ToArray();
    }

    public IReadOnlyList<TranscriptionSegment> Segments => segments;
}

public static class TranscriptionFormatter
{
    /// <summary>
    /// Paragraph limits are counted in characters; the 650 maximum sits about twice as high as the
    /// preferred 320.
    /// </summary>
    private const int PreferredParagraphLength = 320;
    private const int MaximumParagraphLength = 650;
    private const int SubtitleLineLength = 44;

    private sealed record TranscriptionParagraph(IReadOnlyList<TranscriptionSegment> Segments);
}
