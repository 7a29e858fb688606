using System.Text;

namespace Transcribe2Text;

public sealed record TranscriptionSegment(string Text, TimeSpan Start, TimeSpan End)
{
    /// <summary>
    /// Settable, so an edited transcript block changes its segment.
    /// </summary>
    public string Text { get; set; } = Text;
}

public enum TranscriptionExportFormat
{
    PlainText,
    SubRip,
}

public static class TranscriptionExportFormats
{
    public static string GetExtension(TranscriptionExportFormat format) =>
        format == TranscriptionExportFormat.SubRip ? "srt" : "txt";

    public static string GetDisplayName(TranscriptionExportFormat format) =>
        format == TranscriptionExportFormat.SubRip ? "SRT" : "TXT";
}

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

    public bool Failed => ErrorMessage is not null;

    /// <summary>
    /// Why a failed transcription failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    public bool AutomaticParagraphFormatting { get; init; }

    public double DurationSeconds { get; init; }

    /// <summary>
    /// The audio that was transcribed; it moves to the kept copy once that copy is saved.
    /// </summary>
    public string OriginalPath { get; set; } = string.Empty;

    public bool AudioRemovedAfterProcessing { get; set; }

    public string SuggestedOutputFileName { get; init; } = "transcricao";

    public bool HasText => segments.Any(segment => !string.IsNullOrWhiteSpace(segment.Text));

    /// <summary>
    /// Built from the segments on each read, so edited blocks are always included.
    /// </summary>
    public string Text
    {
        get
        {
            var builder = new TranscriptionTextBuilder(AutomaticParagraphFormatting);
            foreach (var segment in segments)
            {
                builder.Append(segment.Text, segment.Start, segment.End);
            }

            return builder.Build();
        }
    }

    public string Format(TranscriptionExportFormat format, bool includeTimestamps) =>
        TranscriptionFormatter.Format(this, format, includeTimestamps);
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

    /// <summary>
    /// Plain text without times is the document's own text; with times, each paragraph starts
    /// with the time of its first segment. SubRip always carries times.
    /// </summary>
    public static string Format(TranscriptionDocument document, TranscriptionExportFormat format, bool includeTimestamps)
    {
        var segments = document.Segments.Where(segment => !string.IsNullOrWhiteSpace(segment.Text)).ToList();
        if (format == TranscriptionExportFormat.SubRip)
        {
            return FormatSubRip(segments);
        }

        return includeTimestamps
            ? string.Join(
                Environment.NewLine + Environment.NewLine,
                GroupParagraphs(segments).Select(paragraph =>
                    $"[{FormatClock(paragraph.Segments[0].Start)}] {string.Join(' ', paragraph.Segments.Select(segment => segment.Text.Trim()))}"))
            : document.Text;
    }

    /// <summary>
    /// A paragraph closes past the preferred length at the end of a sentence, or before it would
    /// pass the maximum length.
    /// </summary>
    private static IEnumerable<TranscriptionParagraph> GroupParagraphs(IReadOnlyList<TranscriptionSegment> segments)
    {
        var current = new List<TranscriptionSegment>();
        var length = 0;
        foreach (var segment in segments)
        {
            var text = segment.Text.Trim();
            if (current.Count > 0 &&
                (length + text.Length > MaximumParagraphLength ||
                 (length >= PreferredParagraphLength && current[^1].Text.TrimEnd() is [.., '.' or '!' or '?'])))
            {
                yield return new TranscriptionParagraph(current);
                current = [];
                length = 0;
            }

            current.Add(segment);
            length += text.Length + 1;
        }

        if (current.Count > 0)
        {
            yield return new TranscriptionParagraph(current);
        }
    }

    private static string FormatSubRip(IReadOnlyList<TranscriptionSegment> segments)
    {
        var builder = new StringBuilder();
        for (var index = 0; index < segments.Count; index++)
        {
            var segment = segments[index];
            builder.Append(index + 1).Append('\n')
                .Append(FormatSubRipTime(segment.Start)).Append(" --> ").Append(FormatSubRipTime(segment.End)).Append('\n');
            foreach (var line in WrapSubtitle(segment.Text.Trim()))
            {
                builder.Append(line).Append('\n');
            }

            builder.Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Breaks at spaces so no line passes SubtitleLineLength; a longer single word keeps its own line.
    /// </summary>
    private static IEnumerable<string> WrapSubtitle(string text)
    {
        var line = new StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Length > 0 && line.Length + 1 + word.Length > SubtitleLineLength)
            {
                yield return line.ToString();
                line.Clear();
            }

            line.Append(line.Length > 0 ? " " : "").Append(word);
        }

        if (line.Length > 0)
        {
            yield return line.ToString();
        }
    }

    private static string FormatClock(TimeSpan time) => $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";

    private static string FormatSubRipTime(TimeSpan time) => $"{FormatClock(time)},{time.Milliseconds:000}";
}
