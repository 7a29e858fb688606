/*
 * Drives the Transcribe page through bUnit with the app's real services and the tiny model:
 * importing, recording, editing, copying, saving, clearing, cancelling and playback, plus failures
 * injected by two replacement services. Each test calls ReadyPage, which resets the install,
 * places the model, builds a fresh context kept in a field and waits for the ready text. Dispose
 * releases that context. Progress is checked by polling the rendered markup for the page's status
 * texts, with a 30-second limit.
 */
using System.Diagnostics;
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Transcribe2Text.Components.Pages;

namespace Transcribe2Text.Tests;

public sealed class TranscribePageTests : IDisposable
{
    /// <summary>
    /// The status text shown after a transcription completes; Import waits for it by default.
    /// </summary>
    private const string Done = "TRANSCRIÇÃO CONCLUÍDA";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Set by ReadyPage, which every test calls, so Dispose always has a context to release.
    /// </summary>
    private BunitContext context = default!;

    /// <summary>
    /// Start throws so that the page's recording-start failure can be observed; Stop returns no
    /// file.
    /// </summary>
    private sealed class BrokenMicrophone : IAudioRecorderService
    {
        public Task StartRecordingAsync() => throw new InvalidOperationException("No microphone permission.");

        public Task<string?> StopRecordingAsync() => Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Reports nothing loaded, refuses every file and throws from StopAsync. The test that injects
    /// it expects the import to fail and a later recording to show the start failure text.
    /// </summary>
    private sealed class UnpluggedSpeaker : IAudioPlaybackService
    {
        public bool IsLoaded => false;
        public bool IsPlaying => false;
        public TimeSpan Position => TimeSpan.Zero;
        public TimeSpan Duration => TimeSpan.Zero;

        public Task<bool> TryPrepareAsync(string? path) => Task.FromResult(false);
        public Task PauseAsync() => Task.CompletedTask;
        public Task ResumeAsync() => Task.CompletedTask;
        public Task SeekAsync(TimeSpan position) => Task.CompletedTask;
        public Task StopAsync() => throw new InvalidOperationException("The audio output device is gone.");
    }

    public void Dispose() => context.Dispose();

    private IRenderedComponent<Transcribe> ReadyPage(Action<IServiceCollection>? replace = null)
    {
        // Reset comes first because it deletes the cache folder that holds the model.
        TestApp.Reset();
        TestApp.PlaceTinyModel();
        context = TestApp.CreateContext(replace);
        var page = context.Render<Transcribe>();
        // Returns only once the page shows its ready status, so tests never act before that.
        page.WaitForAssertion(() => Assert.Contains("Transcrição local pronta.", page.Markup), Wait);
        return page;
    }

    private static void Import(IRenderedComponent<Transcribe> page, string path, string? expected = Done)
    {
        // The file's bytes are uploaded under its own name, which the saved file names reuse:
        // meeting.wav becomes meeting.txt.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(File.ReadAllBytes(path), Path.GetFileName(path)));
        // A null expected text skips the wait, for callers that watch the page themselves.
        if (expected is not null)
            page.WaitForAssertion(() => Assert.Contains(expected, page.Markup), Wait);
    }

    private static void EditFirstBlock(IRenderedComponent<Transcribe> page, string text)
    {
        // #edit toggles edit mode: the first click opens the textareas, and the second closes them
        // with the change kept.
        page.Find("#edit").Click();
        page.Find("#transcript-segment-0 textarea").Change(text);
        page.Find("#edit").Click();
        Assert.Contains("As alterações ainda não foram salvas.", page.Markup);
    }

    [Fact]
    public void AnImportedMp3IsConvertedByFFmpegAndTranscribedIntoBlocks()
    {
        var page = ReadyPage();
        var mp3 = Path.Combine(TestApp.Root, "speech.mp3");
        // Needs ffmpeg on the PATH, so the page receives an MP3 rather than a WAV.
        Process.Start("ffmpeg", ["-loglevel", "error", "-y", "-i", TestApp.WriteToneWav("speech.wav"), mp3])!.WaitForExit();

        Import(page, mp3);

        Assert.NotEmpty(page.FindAll("[id^=transcript-segment-]"));
        // No speech* file may remain under an uploads folder in the cache once the import
        // finishes.
        Assert.DoesNotContain(Directory.GetFiles(TestApp.CacheFolder, "speech*", SearchOption.AllDirectories), file => file.Contains("uploads"));
    }

    [Fact]
    public async Task AnEditedBlockIsUnsavedAndCopyPutsTheTranscriptOnTheClipboard()
    {
        var page = ReadyPage();
        Import(page, TestApp.WriteToneWav("tone.wav"));
        EditFirstBlock(page, "Edited block.");

        page.Find("#copy").Click();

        page.WaitForAssertion(() => Assert.Contains("Transcript copied to clipboard.", page.Markup), Wait);
        // The clipboard starts with the edited text, so copying uses the edited transcript.
        Assert.StartsWith("Edited block.", await Clipboard.Default.GetTextAsync());
    }

    [Fact]
    public void SavingWritesEachFormatThroughTheSaveDialogAndClearsTheUnsavedState()
    {
        var page = ReadyPage();
        var folder = Directory.CreateTempSubdirectory("t2t-saved-").FullName;
        // The save dialog writes into this folder, so the saved files can be read back.
        Environment.SetEnvironmentVariable("TRANSCRIBE2TEXT_SAVE_FOLDER", folder);
        Import(page, TestApp.WriteToneWav("meeting.wav"));
        EditFirstBlock(page, "Saved block.");

        // Opening the save menu shows one button per format, and each save shows its own
        // confirmation.
        page.Find("#save").Click();
        page.Find("#save-txt").Click();
        page.WaitForAssertion(() => Assert.Contains("Arquivo TXT salvo.", page.Markup), Wait);
        page.Find("#save-srt").Click();
        page.WaitForAssertion(() => Assert.Contains("Arquivo SRT salvo.", page.Markup), Wait);

        Assert.StartsWith("Saved block.", File.ReadAllText(Path.Combine(folder, "meeting.txt")));
        Assert.Contains(" --> ", File.ReadAllText(Path.Combine(folder, "meeting.srt")));
        Assert.DoesNotContain("As alterações ainda não foram salvas.", page.Markup);
    }

    [Fact]
    public void ClearingUnsavedChangesAsksFirstAndKeepsOrDiscards()
    {
        var page = ReadyPage();
        Import(page, TestApp.WriteToneWav("tone.wav"));
        EditFirstBlock(page, "Keep me.");

        page.Find("#clear").Click();
        // Escape on the page section closes the confirmation dialog without clearing anything.
        page.Find("section.transcribe").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".dialog")), Wait);
        page.Find("#clear").Click();
        page.Find("#keep-transcript").Click();
        page.WaitForAssertion(() => Assert.Contains("Keep me.", page.Markup), Wait);

        page.Find("#clear").Click();
        // Discarding returns the page to its empty prompt and removes every transcript block.
        page.Find("#discard-transcript").Click();

        page.WaitForAssertion(() => Assert.Contains("Selecione ou grave um áudio para transcrever.", page.Markup), Wait);
        Assert.Empty(page.FindAll("[id^=transcript-segment-]"));
    }

    [Fact]
    public async Task ARunningTranscriptionCanBeCancelled()
    {
        var page = ReadyPage();
        // A 40-second tone keeps the run going long enough for the cancel button to appear and be
        // clicked.
        var path = TestApp.WriteToneWav("long.wav", 40);
        // bUnit's upload returns once the page's handler has finished, so it runs beside the test.
        var upload = Task.Run(() => Import(page, path, expected: null));
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll("#cancel-transcription")), Wait);

        page.Find("#cancel-transcription").Click();

        page.WaitForAssertion(() => Assert.Contains("canceled.", page.Markup), Wait);
        // The upload task must also finish, showing that the page's handler returned after
        // cancelling.
        await upload.WaitAsync(Wait);
        Assert.Empty(page.FindAll("#cancel-transcription"));
    }

    [Fact]
    public void AFileThatIsNotAudioFailsAndLeavesThePageUsable()
    {
        var page = ReadyPage();
        var notes = Path.Combine(TestApp.Root, "notes.txt");
        File.WriteAllText(notes, "these are not sounds");

        // The decoder's error text is shown, and both the record button and the file input stay
        // enabled.
        Import(page, notes, expected: "Not a WAVE file");

        Assert.False(page.Find("#record").HasAttribute("disabled"));
        Assert.False(page.Find("#transcribe-file-input").HasAttribute("disabled"));
    }

    [Fact]
    public async Task ARecordingIsTranscribedWhenItStops()
    {
        var page = ReadyPage();
        // Points the microphone setting at a tone file, which is expected to be transcribed once
        // recording stops.
        Environment.SetEnvironmentVariable("TRANSCRIBE2TEXT_MICROPHONE_WAV", TestApp.WriteToneWav("voice.wav"));

        page.Find("#record").Click();
        // While recording the button reads Parar; the delay gives about 1.5 seconds of recording
        // before stopping.
        page.WaitForAssertion(() => Assert.Equal("Parar", page.Find("#record").TextContent), Wait);
        await Task.Delay(1500);
        page.Find("#record").Click();

        page.WaitForAssertion(() => Assert.Contains(Done, page.Markup), Wait);
        // After the recording is transcribed, the button reads Transcrever.
        Assert.Equal("Transcrever", page.Find("#record").TextContent);
    }

    [Fact]
    public async Task ATranscriptionThatThrowsLeavesImportAndRecordingUsable()
    {
        var page = ReadyPage(services => services.AddSingleton<IAudioPlaybackService>(new UnpluggedSpeaker()));

        Import(page, TestApp.WriteToneWav("tone.wav"), expected: "Não foi possível transcrever o arquivo importado.");
        Assert.False(page.Find("#transcribe-file-input").HasAttribute("disabled"));
        page.Find("#record").Click();
        page.WaitForAssertion(() => Assert.Equal("Parar", page.Find("#record").TextContent), Wait);
        await Task.Delay(500);
        page.Find("#record").Click();

        // Stopping this recording shows the recording failure text, looked up through
        // LanguageService, and the button stays enabled.
        page.WaitForAssertion(() => Assert.Contains(LanguageService.T("RecordingStartFailed"), page.Markup), Wait);
        Assert.False(page.Find("#record").HasAttribute("disabled"));
    }

    [Fact]
    public void ARecordingThatCannotStartShowsTheFailureAndResetsTheButton()
    {
        var page = ReadyPage(services => services.AddSingleton<IAudioRecorderService>(new BrokenMicrophone()));

        page.Find("#record").Click();

        page.WaitForAssertion(() => Assert.Contains(LanguageService.T("RecordingStartFailed"), page.Markup), Wait);
        Assert.Equal("Gravar", page.Find("#record").TextContent);
    }

    [Fact]
    public void PlaybackHighlightsTheBlockUnderItAndClearStopsIt()
    {
        var page = ReadyPage();
        Import(page, TestApp.WriteToneWav("tone.wav"));
        var player = context.Services.GetRequiredService<IAudioPlaybackService>();
        // Playback controls act only once the player has loaded the imported file.
        page.WaitForAssertion(() => Assert.True(player.IsLoaded), Wait);

        page.Find("#play").Click();
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".segment.active")), Wait);
        page.Find("#play").Click();
        // A second click pauses playback, and the label returns to Reproduzir.
        Assert.Equal("Reproduzir", page.Find("#play").TextContent);

        page.Find("#seek").Change("2.5");
        // Precision 1 compares the two values rounded to one decimal place.
        Assert.Equal(2.5, player.Position.TotalSeconds, 1);

        page.Find("#clear").Click();
        // Clearing without unsaved edits needs no confirmation and unloads the player.
        page.WaitForAssertion(() => Assert.False(player.IsLoaded), Wait);
    }
}
