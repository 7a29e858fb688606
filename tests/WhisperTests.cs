/*
 * Tests the local Whisper service end to end with the tiny random model. It also tests the pure
 * pieces around it: the paragraph builder, the TXT and SRT formatter, and the lookup of the block
 * under a playback position. Service tests start from TestApp.Reset and restore the bundled
 * runtime before transcribing. Failures and cancellation come back as a document with Failed set
 * rather than as exceptions. The other tests build their inputs in memory.
 */
namespace Transcribe2Text.Tests;

public class WhisperTests
{
    /// <summary>
    /// Only paragraph mode and the cancellation token vary between tests; the other three arguments
    /// stay fixed.
    /// </summary>
    private static TranscriptionOptions Options(bool paragraphs = false, CancellationToken token = default) => new(paragraphs, false, "Transcribe2Text", "tone", token);

    [Fact]
    public async Task AWavIsTranscribedIntoTimedSegmentsAndExportedInEachFormat()
    {
        TestApp.Reset();
        TestApp.PlaceTinyModel();
        var whisper = new WhisperLocalService();
        Assert.True(await whisper.TryRestoreBundledToolAsync());

        var document = await whisper.TranscribeToDocumentAsync(TestApp.WriteToneWav("tone.wav", 5), Options(paragraphs: true));

        Assert.False(document.Failed);
        Assert.True(document.HasText);
        Assert.True(document.Segments[^1].End > document.Segments[0].Start);
        // A 5-second tone gives a duration of 5 to one decimal place.
        Assert.Equal(5, document.DurationSeconds, 1);
        Assert.Equal(document.Text, document.Format(TranscriptionExportFormat.PlainText, includeTimestamps: false));
        // With timestamps, plain text starts with an [hh:mm:ss] mark; SRT starts with cue number
        // 1.
        Assert.StartsWith("[00:00:0", document.Format(TranscriptionExportFormat.PlainText, includeTimestamps: true));
        Assert.StartsWith("1\n00:00:0", document.Format(TranscriptionExportFormat.SubRip, includeTimestamps: false));
    }

    [Fact]
    public async Task TheSetupChecksFindTheToolAndModelIssuesAndTheRestoreRepairsTheTool()
    {
        TestApp.Reset();
        var whisper = new WhisperLocalService();
        // A fresh install reports both issues, joined by a comma in this order.
        Assert.Equal("tool-missing,model-missing", WhisperLocalService.FormatIssueCodes((await whisper.CheckLocalStatusAsync()).Issues));

        // A runtime folder for linux-riscv64 holding an empty library makes the architecture
        // mismatch the first issue.
        var otherPlatform = Path.Combine(FileSystem.AppDataDirectory, Constants.DataFolder, "whisper-runtime", "runtimes", "linux-riscv64");
        Directory.CreateDirectory(otherPlatform);
        File.WriteAllText(Path.Combine(otherPlatform, "libwhisper.so"), "");
        Assert.Equal(WhisperLocalSetupIssueCodes.ToolArchitectureMismatch, (await whisper.CheckLocalStatusAsync()).Issues[0].Code);

        // Restore returns false here, yet afterwards the only issue left is the missing model.
        Assert.False(await whisper.TryRestoreBundledToolAsync());
        var status = await whisper.CheckLocalStatusAsync();
        Assert.Equal(WhisperLocalSetupIssueCodes.ModelMissing, Assert.Single(status.Issues).Code);

        // Without a model, transcription yields a failed, empty document instead of throwing.
        var document = await whisper.TranscribeToDocumentAsync(TestApp.WriteToneWav("tone.wav"), Options());
        Assert.True(document.Failed);
        Assert.False(document.HasText);
    }

    [Fact]
    public async Task ACancelledRunGivesAFailedDocument()
    {
        TestApp.Reset();
        TestApp.PlaceTinyModel();
        var whisper = new WhisperLocalService();
        await whisper.TryRestoreBundledToolAsync();
        // 300 ms is meant to expire while the 60-second file is still being transcribed.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        var document = await whisper.TranscribeToDocumentAsync(TestApp.WriteToneWav("long.wav", 60), Options(token: cancellation.Token));

        Assert.True(document.Failed);
    }

    [Fact]
    public void TheTextBuilderBreaksParagraphsOnPausesLengthSentencesAndNumbers()
    {
        // Each token lasts one second from its start, so a gap is the next start minus the
        // previous start minus one.
        static string Build(bool automatic, params (string Text, double Start)[] tokens)
        {
            var builder = new TranscriptionTextBuilder(automatic);
            foreach (var (text, start) in tokens)
                builder.Append(text, TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(start + 1));
            return builder.Build();
        }

        var breakLine = Environment.NewLine + Environment.NewLine;
        // With automatic paragraphs, a start of 3.2 s (gap 2.2 s) breaks and 3.1 s (gap 2.1 s)
        // does not. Without them, even a 30 s start stays on the same line.
        Assert.Equal($"one{breakLine}two", Build(true, ("one", 0), ("two", 3.2)));
        Assert.Equal("one two", Build(true, ("one", 0), ("two", 3.1)));
        Assert.Equal("one two", Build(false, ("one", 0), ("two", 30)));

        // 320 characters ending in a period break before the next token; 319 with the period, or
        // 320 without one, do not.
        var sentence = new string('a', 319) + ".";
        Assert.Equal($"{sentence}{breakLine}next", Build(true, (sentence, 0), ("next", 1)));
        Assert.Equal($"{sentence[1..]} next", Build(true, (sentence[1..], 0), ("next", 1)));
        Assert.Equal($"{sentence[..^1]}a next", Build(true, (sentence[..^1] + "a", 0), ("next", 1)));

        var long600 = new string('b', 600);
        // 600 characters without a sentence end still break before the next token.
        Assert.Equal($"{long600}{breakLine}{new string('c', 60)}", Build(true, (long600, 0), (new string('c', 60), 1)));

        var words = new string('d', 120);
        // After 120 characters, a token starting with a digit opens a new paragraph; after 119 it
        // does not.
        Assert.Equal($"{words}{breakLine}42 items", Build(true, (words, 0), ("42 items", 1)));
        Assert.Equal($"{words[..119]} 42 items", Build(true, (words[..119], 0), ("42 items", 1)));
    }

    [Fact]
    public void TheFormatterTimesParagraphsAndWrapsSubtitles()
    {
        // The whitespace-only middle segment is dropped from both formats, so SRT numbers the last
        // cue 2.
        var document = new TranscriptionDocument(
        [
            new TranscriptionSegment("First sentence of the talk, which goes on for quite a while.", TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(4.25)),
            new TranscriptionSegment("   ", TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(6)),
            new TranscriptionSegment("Second.", TimeSpan.FromMinutes(61), TimeSpan.FromMinutes(61.5)),
        ]);
        document.Segments[0].Text = "Edited " + document.Segments[0].Text;

        // One mark at the first start, cut to whole seconds (1.5 s gives 00:00:01), and the
        // segments joined by spaces.
        Assert.Equal("[00:00:01] Edited First sentence of the talk, which goes on for quite a while. Second.", document.Format(TranscriptionExportFormat.PlainText, true));
        // SRT uses LF line ends, millisecond times and hours past 60 minutes (61 min gives
        // 01:01:00,000). The first line stops at 40 characters, before "goes" would take it to 45.
        Assert.Equal(
            "1\n00:00:01,500 --> 00:00:04,250\nEdited First sentence of the talk, which\ngoes on for quite a while.\n\n2\n01:01:00,000 --> 01:01:30,000\nSecond.\n\n",
            document.Format(TranscriptionExportFormat.SubRip, false));
        Assert.Equal(("srt", "TXT"), (TranscriptionExportFormats.GetExtension(TranscriptionExportFormat.SubRip), TranscriptionExportFormats.GetDisplayName(TranscriptionExportFormat.PlainText)));
    }

    [Fact]
    public void ThePlaybackPositionFindsTheBlockItFallsIn()
    {
        TranscriptionSegment[] segments = [new("a", TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)), new("b", TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4))];

        // The start is inclusive: 3 s, the second block's start, gives index 1.
        Assert.True(AudioPlaybackTimeCalculator.TryGetActiveSegmentIndex(TimeSpan.FromSeconds(3), segments, out var index));
        Assert.Equal(1, index);
        // 2 s, the first block's end, lies before the second block at 3 s and matches nothing,
        // which leaves index null.
        Assert.False(AudioPlaybackTimeCalculator.TryGetActiveSegmentIndex(TimeSpan.FromSeconds(2), segments, out index));
        Assert.Null(index);
        Assert.True(AudioPlaybackTimeCalculator.TryGetActiveSegmentIndex(TimeSpan.FromSeconds(1.5), segments, out index));
        Assert.Equal(0, index);
    }
}
