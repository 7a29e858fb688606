/*
 * Runs speech-to-text locally with Whisper.net. The service checks that the native runtime sits in
 * the app's data folder and that the model file exists. It can copy the bundled runtime into
 * place, and it loads a WhisperFactory in the background at construction when setup is already
 * complete. TranscribeToDocumentAsync waits for that preload, reads the WAV as 16 kHz mono floats,
 * streams segments from the processor and wraps them, or the error, in a TranscriptionDocument. It
 * also locates an ffmpeg executable in the app folder or on PATH.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Whisper.net;
using Whisper.net.Ggml;
using Whisper.net.LibraryLoader;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Transcribe2Text.Components.Pages;

namespace Transcribe2Text;

/// <summary>
/// Machine-readable codes, kept apart from the user-facing text in WhisperLocalSetupIssue.
/// </summary>
public static class WhisperLocalSetupIssueCodes
{
    public const string ToolMissing = "tool-missing";
    public const string ToolArchitectureMismatch = "tool-architecture-mismatch";
    public const string ModelMissing = "model-missing";
}

public sealed record WhisperLocalSetupIssue(string Code, string Message);

public sealed record WhisperLocalStatus(List<WhisperLocalSetupIssue> Issues)
{
    /// <summary>
    /// Ready means no issue was found; otherwise UserMessage joins every issue message with spaces.
    /// </summary>
    public bool IsReady => Issues.Count == 0;

    public string UserMessage => IsReady ? "Transcrição local pronta." : string.Join(" ", Issues.Select(issue => issue.Message));
}

public sealed record FFmpegLookupResult(bool Succeeded, string? Path);

public sealed record TranscriptionOptions(
    bool AutomaticParagraphFormatting,
    bool IncludeTimestamps,
    string? Prompt,
    string SuggestedOutputFileName,
    CancellationToken CancellationToken);

/// <summary>
/// Local transcription with Whisper.net. The "tool" is the Whisper native runtime: the app keeps
/// its own copy in its data folder, restored from the one bundled with the app, and Whisper.net
/// loads it from there. The model is the file Startup downloads.
/// </summary>
public class WhisperLocalService
{
    /// <summary>
    /// Whisper expects 16 000 samples per second; the same rate turns a sample count into seconds.
    /// </summary>
    private const int WhisperSampleRate = 16000;

    /// <summary>
    /// Set by the preload or by the first transcription; stays null until the setup check passes.
    /// </summary>
    private WhisperFactory? _factory;
    /// <summary>
    /// Awaited before transcribing, so a transcription does not start a second load while the
    /// preload is still running.
    /// </summary>
    private readonly Task _initTask;

    public WhisperLocalService()
    {
        // The model is loaded in the background when it is already in place, so the first
        // transcription does not wait for it.
        _initTask = Task.Run(() =>
        {
            try
            {
                if (CheckLocalStatus().IsReady)
                    _factory = LoadFactory();
            }
            catch (Exception ex)
            {
                // A failed preload is only logged; the first transcription retries through
                // LoadFactory and reports the error there.
                LicenseLog.Warning("Whisper model preload failed.", ("exceptionType", ex.GetType().FullName));
            }
        });
    }

    /// <summary>
    /// Startup's path wins when set; otherwise the model is expected in the cache data folder.
    /// </summary>
    private static string ModelPath =>
        Startup.WhisperModelPath ?? Path.Combine(FileSystem.CacheDirectory, Constants.DataFolder, Constants.WhisperModel);

    private static string ToolDirectory => Path.Combine(FileSystem.AppDataDirectory, Constants.DataFolder, "whisper-runtime");

    private static string BundledToolDirectory => Path.Combine(AppContext.BaseDirectory, "runtimes", RuntimePlatform);

    /// <summary>
    /// For example win-x64, linux-arm64 or macos-arm64; any system other than Windows and Linux
    /// maps to macos.
    /// </summary>
    private static string RuntimePlatform =>
        $"{(OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsLinux() ? "linux" : "macos")}-{RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}";

    private static string ToolLibraryName =>
        OperatingSystem.IsWindows() ? "whisper.dll" : OperatingSystem.IsLinux() ? "libwhisper.so" : "libwhisper.dylib";

    public Task<WhisperLocalStatus> CheckLocalStatusAsync() => Task.FromResult(CheckLocalStatus());

    /// <summary>
    /// Copies the bundled runtime for this machine into the app's tool folder; true when local
    /// transcription is ready afterwards.
    /// </summary>
    public Task<bool> TryRestoreBundledToolAsync()
    {
        try
        {
            // CreateDirectory also creates missing parent folders and returns the folder if it
            // already exists.
            var target = Directory.CreateDirectory(Path.Combine(ToolDirectory, "runtimes", RuntimePlatform)).FullName;
            foreach (var file in Directory.GetFiles(BundledToolDirectory))
            {
                // Overwriting replaces any copy already in the target folder.
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LicenseLog.Warning("Bundled Whisper runtime could not be restored.", ("exceptionType", ex.GetType().FullName));
        }

        // The result comes from a fresh check, so a partial copy or a still-missing model gives
        // false.
        return Task.FromResult(CheckLocalStatus().IsReady);
    }

    /// <summary>
    /// FFmpeg where the app ships it, else on PATH.
    /// </summary>
    public Task<FFmpegLookupResult> TryEnsureFFmpegAsync()
    {
        var name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        // The app's own folder is tried first, then the PATH entries in order; the first existing
        // file wins.
        var path = new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            .Select(folder => Path.Combine(folder, name))
            .FirstOrDefault(File.Exists);
        return Task.FromResult(new FFmpegLookupResult(path is not null, path));
    }

    public static string FormatIssueCodes(IEnumerable<WhisperLocalSetupIssue> issues)
    {
        var codes = string.Join(",", issues.Select(issue => issue.Code));
        // For example, a missing tool and model give tool-missing,model-missing, and no issues
        // give none.
        return codes.Length > 0 ? codes : "none";
    }

    /// <summary>
    /// Never throws: a missing model, an unreadable file or a cancellation gives a failed document
    /// that holds the error's message.
    /// </summary>
    public async Task<TranscriptionDocument> TranscribeToDocumentAsync(string audioPath, TranscriptionOptions options)
    {
        // Declared outside the try so the catch can still report duration; if reading failed, it
        // stays empty and the duration is 0.
        var samples = Array.Empty<float>();
        try
        {
            await _initTask;
            // Loads now if the preload was skipped or failed; LoadFactory throws the setup message
            // when setup is not ready.
            _factory ??= LoadFactory();
            samples = await Task.Run(() => ReadWhisperSamples(audioPath), options.CancellationToken);

            // The language is detected from the audio.
            var builder = _factory.CreateBuilder().WithLanguage("auto");
            if (!string.IsNullOrWhiteSpace(options.Prompt))
                builder.WithPrompt(options.Prompt);
            if (options.IncludeTimestamps)
                builder.WithTokenTimestamps();

            var segments = new List<TranscriptionSegment>();
            await using var processor = builder.Build();
            // Cancelling the token ends the loop with an exception, which the catch turns into a
            // failed document.
            await foreach (var segment in processor.ProcessAsync(samples, options.CancellationToken))
            {
                segments.Add(new TranscriptionSegment(segment.Text, segment.Start, segment.End));
            }

            return CreateDocument(segments, audioPath, samples, options);
        }
        catch (Exception ex)
        {
            LicenseLog.Warning("Local transcription failed.", ("exceptionType", ex.GetType().FullName), ("message", ex.Message));
            // No segments are kept and ErrorMessage is set, so the document's Failed is true.
            return CreateDocument([], audioPath, samples, options, ex.Message);
        }
    }

    /// <summary>
    /// DurationSeconds comes from the sample count. For example, 480 000 samples / 16 000 = 30 s,
    /// and empty samples give 0.
    /// </summary>
    private static TranscriptionDocument CreateDocument(List<TranscriptionSegment> segments, string audioPath, float[] samples, TranscriptionOptions options, string? errorMessage = null) =>
        new(segments)
        {
            ErrorMessage = errorMessage,
            AutomaticParagraphFormatting = options.AutomaticParagraphFormatting,
            DurationSeconds = (double)samples.Length / WhisperSampleRate,
            OriginalPath = audioPath,
            SuggestedOutputFileName = options.SuggestedOutputFileName,
        };

    private static WhisperLocalStatus CheckLocalStatus()
    {
        var issues = new List<WhisperLocalSetupIssue>();
        // When the library for this platform is missing, a copy under another platform's folder
        // means the wrong architecture is installed rather than none at all.
        if (!File.Exists(Path.Combine(ToolDirectory, "runtimes", RuntimePlatform, ToolLibraryName)))
        {
            var otherPlatforms = Directory.Exists(Path.Combine(ToolDirectory, "runtimes"))
                && Directory.GetFiles(Path.Combine(ToolDirectory, "runtimes"), ToolLibraryName, SearchOption.AllDirectories).Length > 0;
            issues.Add(otherPlatforms
                ? new WhisperLocalSetupIssue(WhisperLocalSetupIssueCodes.ToolArchitectureMismatch, $"O componente de transcrição instalado não é para {RuntimePlatform}.")
                : new WhisperLocalSetupIssue(WhisperLocalSetupIssueCodes.ToolMissing, "O componente de transcrição não está instalado."));
        }

        // The model check runs regardless of the tool check, so both issues can be reported
        // together.
        if (!File.Exists(ModelPath))
            issues.Add(new WhisperLocalSetupIssue(WhisperLocalSetupIssueCodes.ModelMissing, "O modelo Whisper não foi baixado. Baixe-o na tela inicial."));

        return new WhisperLocalStatus(issues);
    }

    private static WhisperFactory LoadFactory()
    {
        var status = CheckLocalStatus();
        if (!status.IsReady)
            throw new InvalidOperationException(status.UserMessage);

        // Whisper.net looks for runtimes/<platform>/ beside the file this names.
        RuntimeOptions.LibraryPath = Path.Combine(ToolDirectory, "whisper.runtime");
        return WhisperFactory.FromPath(ModelPath);
    }

    /// <summary>
    /// The WAV as 16 kHz mono samples, the input Whisper takes.
    /// </summary>
    private static float[] ReadWhisperSamples(string audioPath)
    {
        using var reader = new WaveFileReader(audioPath);
        var provider = reader.ToSampleProvider();
        // Only stereo is downmixed; other channel counts pass through unchanged.
        if (provider.WaveFormat.Channels == 2)
            provider = provider.ToMono();
        // Any other rate, for example 44.1 kHz, is resampled to 16 kHz.
        if (provider.WaveFormat.SampleRate != WhisperSampleRate)
            provider = new WdlResamplingSampleProvider(provider, WhisperSampleRate);

        var samples = new List<float>();
        // Reads one second of mono audio per chunk; the final read may return fewer samples.
        var buffer = new float[WhisperSampleRate];
        int read;
        // Read returns 0 at the end of the stream, which ends the loop.
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            samples.AddRange(buffer.AsSpan(0, read));
        }

        return samples.ToArray();
    }
}
