/*
 * Runs the import and transcription pipeline of the page. An uploaded browser file is streamed
 * into a fresh upload directory with progress updates, converted on Windows and Linux by FFmpeg
 * into a 16 kHz mono 16-bit PCM WAV, then passed to TranscribeRecordedAudio, which calls the
 * Whisper service and stores the resulting document. Conversion is best-effort: past its
 * pre-checks, a failure keeps the original file. ProcessUploadedFile owns isUploading and the
 * user-facing error messages, while TranscribeRecordedAudio owns isProcessing and the cancellation
 * source that CancelTranscription signals.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Linq;
using CommunityToolkit.Maui.Storage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using static Microsoft.JSInterop.JSRuntime;
using AppParameters = Transcribe2Text.ApplicationConfiguration.TranscriptionApplicationDefaults;

namespace Transcribe2Text.Components.Pages
{
    public partial class Transcribe
    {
        /// <summary>
        /// Transcribes one audio file: creates a new cancellation source, resets the copy and save
        /// controls and the edit state, stops playback, then awaits the Whisper service. On success
        /// it saves an audio copy and prepares playback; on failure it shows the document's error.
        /// Ignored while a save runs.
        /// </summary>
        [SuppressMessage(
            "Design",
            "MA0051:Method is too long",
            Justification = "This remains the App-specific transcription orchestration; audio copy and secondary saving have already been extracted to TranscriptionSessionMaintenance.")]
        private async Task TranscribeRecordedAudio(string audioPath)
        {
            if (isSaving)
                return;

            // Any earlier source is disposed before replacement; the new token reaches both the
            // transcription options and the audio copy below.
            transcriptionCancellationSource?.Dispose();
            transcriptionCancellationSource = new CancellationTokenSource();
            isProcessing = true;
            isCancellingTranscription = false;

            SetCopyButtonText(LanguageService.T("copy"));
            SetSaveButtonText(LanguageService.T("save"));
            showSaveFormats = false;
            hasUnsavedTranscript = false;
            isEditingTranscript = false;

            statusMessage =
                includeTimestamps
                    ? "Transcrevendo com marcação de tempo. Isso pode demorar mais..."
                    : "Transcrevendo. Aguarde...";

            StateHasChanged();
            // stateChanged is false because a render was requested just above.
            await StopAudioPlaybackAsync(stateChanged: false);

            var transcriptionOptions = CreateTranscriptionOptions(audioPath, transcriptionCancellationSource.Token);
            // An exception from the service propagates to the caller's handler; both
            // ProcessUploadedFile and ToggleRecording clear isProcessing when that happens.
            var document = await Whisper.TranscribeToDocumentAsync(
                audioPath,
                transcriptionOptions);

            transcriptionResult = document;
            // Stored even on success, where it may be null, so an error from a previous run does
            // not linger.
            transcriptionReportError = document.ErrorMessage;

            if (!document.Failed)
            {
                // The copy runs with the same token, so cancelling after the transcript finished
                // still reaches it; the status message then omits the hint about the Save button.
                await SaveTranscriptionAudioCopyAsync(transcriptionCancellationSource.Token);
                if (transcriptionCancellationSource?.Token.IsCancellationRequested == true)
                {
                    statusMessage =
                        "Áudio importado e TRANSCRIÇÃO CONCLUÍDA. O arquivo foi removido do armazenamento temporário.";
                }
                else
                {
                    statusMessage =
                        "Áudio importado e TRANSCRIÇÃO CONCLUÍDA. Para guardar, utilize o botão Salvar. O arquivo foi removido do armazenamento temporário.";
                }

                // Playback is prepared in the background without awaiting, and only when the
                // document has text.
                if (document.HasText)
                    _ = AudioPlayback.TryPrepareAsync(document.OriginalPath);
            }
            else
            {
                statusMessage = transcriptionReportError ?? "Feedback de erro gerado, mas não foi possível salvar a cópia do áudio nem mostrar o atalho.";
            }

            // DisposeAsync or a session reset may have cleared the source during the awaits above,
            // hence the null-conditional access.
            transcriptionCancellationSource?.Dispose();
            transcriptionCancellationSource = null;
            isCancellingTranscription = false;
            isProcessing = false;

            StateHasChanged();
        }

        private async Task OnFilePicked(InputFileChangeEventArgs e)
        {
            var file = e.File;
            // Asks about unsaved edits before importing; answering "keep" drops the picked file.
            if (!await ConfirmDiscardUnsavedTranscriptAsync())
                return;

            await ProcessUploadedFile(file, useBrowserFileInput: true);
        }

        /// <summary>
        /// Copies the browser file into a new upload-scoped directory and returns its full path.
        /// The whole upload root is deleted first, so files from earlier imports do not pile up.
        /// Only the file-name part of the browser-supplied name is kept, and a blank name becomes
        /// "upload.wav".
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1031:Do not catch general exception types",
            Justification = "The page must present a friendly transcription error and recover the UI state.")]
        private async Task<string?> SaveUploadedFileAsync(IBrowserFile file)
        {
            var uploadRootDirectory = TemporaryAudioLifecycle.GetUploadRootDirectory();
            TemporaryAudioLifecycle.DeleteManagedDirectory(uploadRootDirectory);

            var uploadDirectory = TemporaryAudioLifecycle.CreateUploadScopedDirectory();

            var safeName = Path.GetFileName(file.Name);
            if (string.IsNullOrWhiteSpace(safeName))
                safeName = "upload.wav";

            var fullPath = Path.Combine(uploadDirectory, safeName);

            // The browser stream refuses to read past MaxUploadSize, 1 GiB; that failure reaches
            // ProcessUploadedFile's handlers.
            await using var input = file.OpenReadStream(MaxUploadSize);
            await using var output = File.Create(fullPath);

            var buffer = new byte[8192];

            long totalRead = 0;
            long totalToRead = file.Size;
            long lastProgressReported = 0;
            int bytesRead;

            while ((bytesRead = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, bytesRead));
                totalRead += bytesRead;

                // A zero-size file skips progress math, which avoids dividing by zero; the bar is
                // set to 100 after the loop anyway.
                if (totalToRead > 0)
                {
                    // Integer percent: 3 MiB read of 12 MiB gives 25. A render happens only when
                    // the percentage changes and either 100 is reached or at least 5 MiB arrived
                    // since the last render; for a 100 MiB file that is about every fifth percent,
                    // while uploadProgress itself still updates each time.
                    var progress = (int)(100 * totalRead / totalToRead);

                    if (progress != uploadProgress)
                    {
                        uploadProgress = progress;
                        if (uploadProgress >= 100 || totalRead - lastProgressReported >= 5L * 1024L * 1024L)
                        {
                            lastProgressReported = totalRead;
                            StateHasChanged();
                        }
                    }
                }
            }

            // Forces and renders 100 percent, then waits 250 ms before returning the path.
            uploadProgress = 100;
            StateHasChanged();
            await Task.Delay(250);

            return fullPath;
        }

        /// <summary>
        /// Returns a converted WAV path when FFmpeg can be resolved, otherwise the source path
        /// unchanged.
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1031:Do not catch general exception types",
            Justification = "Media conversion is a local utility that may be missing or blocked by platform policies.")]
        private async Task<string> NormalizeUploadedAudioForWhisperAsync(string sourcePath)
        {
            var ffmpegPath = await TryGetFFmpegPathAsync();
            if (!string.IsNullOrWhiteSpace(ffmpegPath))
                return await ConvertAudioToWhisperWaveAsync(sourcePath, ffmpegPath);

            return sourcePath;
        }

        /// <summary>
        /// An unsuccessful result or any exception yields null, which callers treat as "skip
        /// conversion".
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1031:Do not catch general exception types",
            Justification = "FFmpeg resolution is advisory; failures must fall back to the bundled audio tools gracefully.")]
        private async Task<string?> TryGetFFmpegPathAsync()
        {
            try
            {
                var result = await Whisper.TryEnsureFFmpegAsync();
                return result.Succeeded ? result.Path : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts to mono, 16000 Hz, 16-bit little-endian PCM beside the source as
        /// "&lt;name&gt;.whisper.wav", e.g. "rec.m4a" becomes "rec.whisper.wav". A missing source
        /// or FFmpeg throws before the try; after that, a start failure, non-zero exit, missing
        /// output, timeout or cancellation all end with the source path being returned, since the
        /// outer catch takes everything.
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1422:Validate platform compatibility",
            Justification = "This FFmpeg path is implemented for Windows and Linux, and receives an explicit UnsupportedOS on unsupported platforms.")]
        [SuppressMessage(
            "Design",
            "CA1031:Do not catch general exception types",
            Justification = "FFmpeg is an optional optimization; native and Whisper.net fallbacks remain valid.")]
        [SuppressMessage(
            "Design",
            "MA0051:Method is too long",
            Justification = "FFmpeg invocation, progress parsing, timeout handling, and deterministic output cleanup belong together.")]
        private async Task<string> ConvertAudioToWhisperWaveAsync(
            string sourcePath,
            string ffmpegPath,
            CancellationToken cancellationToken = default)
        {
            if (!File.Exists(sourcePath))
                throw new FileNotFoundException("O áudio original não existe.", sourcePath);

            if (!File.Exists(ffmpegPath))
                throw new FileNotFoundException("FFmpeg não existe no caminho informado.", ffmpegPath);

            var outputPath = Path.Combine(
                Path.GetDirectoryName(sourcePath)!,
                Path.GetFileNameWithoutExtension(sourcePath) + ".whisper.wav");

            // An earlier output with this name is removed first, so the existence check after the
            // run only sees a file this run produced.
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }

            try
            {
                // The source's WAV duration only lengthens the timeout below: FFmpegTimeoutMinutes
                // minutes plus duration times FFmpegDurationTimeoutMultiplier seconds.
                var durationSeconds = TranscriptionSessionMaintenance.TryReadWaveDurationSeconds(sourcePath);
                var startInfo = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    ArgumentList =
                    {
                        "-hide_banner",
                        "-nostdin",
                        "-y",
                        "-progress", "pipe:1",
                        "-i", sourcePath,

                        "-ac", "1",
                        "-ar", "16000",
                        "-c:a", "pcm_s16le",

                        outputPath
                    }
                };

                using var process = Process.Start(startInfo);

                if (process is null)
                    throw new Exception("Não foi possível iniciar o FFmpeg.");

                // Both pipes are read concurrently from the start; FFmpeg writes progress to
                // stdout through -progress pipe:1 and diagnostics to stderr, and a full unread
                // pipe could stall the process.
                var outputTask = DrainStreamAsync(process.StandardOutput, cancellationToken);
                var errorTask = DrainStreamAsync(process.StandardError, cancellationToken);
                var timeout = TimeSpan.FromMinutes(AppParameters.FFmpegTimeoutMinutes)
                    + TimeSpan.FromSeconds(durationSeconds * AppParameters.FFmpegDurationTimeoutMultiplier);
                // The linked source fires on the caller's cancellation or on the timeout; either
                // way the whole process tree is killed, and the caller's token decides whether
                // OperationCanceledException or TimeoutException is raised before the outer catch.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(timeout);

                try
                {
                    await process.WaitForExitAsync(timeoutCts.Token);
                    await Task.WhenAll(outputTask, errorTask);
                }
                catch (OperationCanceledException)
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch { }

                    if (cancellationToken.IsCancellationRequested)
                        throw;

                    throw new TimeoutException(
                        $"O FFmpeg excedeu o tempo limite de {timeout.TotalMinutes:0.#} minutos.");
                }

                if (process.ExitCode != 0)
                {
                    var error = await errorTask;
                    // Logs at most the last 500 characters of stderr, or of stdout when stderr is
                    // empty.
                    var details = ExcerptProcessOutput(error.Length > 0 ? error : await outputTask);
                    LicenseLog.Warning(
                        "FFmpeg conversion failed.",
                        ("exitCode", process.ExitCode),
                        ("detailsExcerpt", string.IsNullOrWhiteSpace(details) ? "(none)" : details));
                    return sourcePath;
                }

                if (!File.Exists(outputPath))
                    return sourcePath;

                return outputPath;
            }
            catch
            {
                return sourcePath;
            }
        }

        /// <summary>
        /// Import entry point, ignored while anything else runs. Each exception type gets its own
        /// user message and log entry, and the finally block resets the browser input and clears
        /// both isUploading and isProcessing on every outcome.
        /// </summary>
        private async Task ProcessUploadedFile(IBrowserFile file, bool useBrowserFileInput)
        {
            if (isUploading || isProcessing || isRecording || isSaving)
                return;

            isUploading = true;
            uploadProgress = 0;
            statusMessage = $"Enviando arquivo: {file.Name}";
            StateHasChanged();

            try
            {
                var fullPath = await SaveUploadedFileAsync(file);

                // A blank path stops the import here; the finally block still resets the UI.
                if (string.IsNullOrWhiteSpace(fullPath))
                {
                    statusMessage = "Não foi possível obter o caminho do arquivo importado.";
                    return;
                }

                // The uploaded copy is remembered so a later recording session deletes it, and the
                // previous transcript is dropped before conversion starts.
                lastRecordedFile = fullPath;
                transcriptionResult = null;
                hasUnsavedTranscript = false;
                showSaveFormats = false;
                isEditingTranscript = false;

                statusMessage = "Áudio pronto. Preparando...";
                StateHasChanged();

                await Task.Delay(150);

                // Conversion runs only on Windows and Linux; elsewhere the uploaded file goes to
                // Whisper as it is.
                if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
                {
                    statusMessage = "Normalizando áudio importado para Whisper...";
                    StateHasChanged();

                    var whisperPath = await NormalizeUploadedAudioForWhisperAsync(fullPath);

                    // Paths are compared in full form, ignoring case; when a different file came
                    // back, the original upload is deleted and the converted one is used.
                    if (!string.Equals(Path.GetFullPath(whisperPath), Path.GetFullPath(fullPath), StringComparison.OrdinalIgnoreCase))
                    {
                        SilentlyDeleteFile(fullPath);
                        fullPath = whisperPath;
                    }
                }

                statusMessage ="Apropridando para envio a transcrição.";
                StateHasChanged();

                await TranscribeRecordedAudio(fullPath);
            }

            catch (FileNotFoundException notFoundException)
            {
                // The logged name prefers the path carried by the exception and falls back to the
                // browser's name; both pass through GetSafeFileName.
                statusMessage = LicenseService is IUserFacingLicenseOperationMessage userFacing
                    ? userFacing.BuildUserFacingFailureMessage("O arquivo de áudio não foi encontrado. Verifique o arquivo e tente novamente.")
                    : "O arquivo de áudio não foi encontrado. Verifique o arquivo e tente novamente.";
                LicenseLog.Warning(
                    "Selected audio file was missing.",
                    ("fileName", BrowserAudioImportValidator.GetSafeFileName(notFoundException.FileName ?? file.Name)),
                    ("sizeBytes", file.Size));
            }
            catch (UnauthorizedAccessException unauthorizedAccessException)
            {
                statusMessage = LicenseService is IUserFacingLicenseOperationMessage userFacing
                    ? userFacing.BuildUserFacingFailureMessage("Permissão negada para acessar o arquivo de áudio.")
                    : "Permissão negada para acessar o arquivo de áudio.";
                // For the log, the text between the first pair of single quotes in the message is
                // used as the file name, e.g. "Access to the path 'a.wav' is denied." gives
                // "a.wav"; without quotes the browser name is used.
                LicenseLog.Warning(
                    "Selected audio file could not be read because permission was denied.",
                    ("fileName", BrowserAudioImportValidator.GetSafeFileName(unauthorizedAccessException.Message?.Split('\'').Length > 1
                        ? unauthorizedAccessException.Message.Split('\'')[1]
                        : file.Name)),
                    ("sizeBytes", file.Size));
            }
            catch (IOException ioException)
            when (ioException.GetType().FullName == "System.IO.IOException" &&
                  ioException.Message.Contains("too large", StringComparison.OrdinalIgnoreCase))
            {
                // The filter matches only an exception whose exact type is IOException with "too
                // large" in its message; subclasses and other IO errors fall to the general
                // handler below.
                statusMessage =
                        "O áudio excedeu o limite suportado pelo navegador ou pelo MAUI. Reduza o tamanho ou ajuste o limite do servidor.";
                LicenseLog.Warning(
                    "Selected audio file exceeded the supported size limit.",
                    ("fileName", BrowserAudioImportValidator.GetSafeFileName(file.Name)),
                    ("sizeBytes", file.Size),
                    ("maximumSizeBytes", MaxUploadSize));
            }
            catch (Exception ex)
            {
                statusMessage = LicenseService is IUserFacingLicenseOperationMessage userFacing
                    ? userFacing.BuildUserFacingFailureMessage("Não foi possível transcrever o arquivo importado.")
                    : "Não foi possível transcrever o arquivo importado.";
                LicenseLog.Error(
                    ex,
                    "Selected audio transcription failed.",
                    ("fileName", BrowserAudioImportValidator.GetSafeFileName(file.Name)),
                    ("sizeBytes", file.Size));
            }
            finally
            {
                // The browser file input is reset only when the import came from it.
                if (useBrowserFileInput)
                    await ResetBrowserFileInputAsync();

                isUploading = false;
                // isProcessing is cleared here too, which covers an exception thrown inside
                // TranscribeRecordedAudio before its own reset.
                isProcessing = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Packs the page's paragraph, timestamp and names-and-terms settings with a suggested
        /// output name and the cancellation token.
        /// </summary>
        private TranscriptionOptions CreateTranscriptionOptions(string audioPath, CancellationToken cancellationToken)
        {
            // "meeting.whisper.wav" suggests "meeting" for the saved transcript.
            var name = Path.GetFileNameWithoutExtension(audioPath);
            if (name.EndsWith(".whisper", StringComparison.OrdinalIgnoreCase))
                name = name[..^".whisper".Length];

            return new TranscriptionOptions(
                automaticParagraphFormatting,
                includeTimestamps,
                namesAndTerms,
                name,
                cancellationToken);
        }

        private static async Task<string> DrainStreamAsync(StreamReader reader, CancellationToken cancellationToken)
        {
            // Returns the whole stream as one string; the token can cancel the read.
            return await reader.ReadToEndAsync(cancellationToken);
        }

        /// <summary>
        /// The last 500 characters of a process's output, on one line, for the log.
        /// </summary>
        private static string ExcerptProcessOutput(string output)
        {
            var text = output.Trim().ReplaceLineEndings(" ");
            // Line breaks become spaces; e.g. 800 characters of output give "..." followed by the
            // last 500.
            return text.Length <= 500 ? text : "..." + text[^500..];
        }

        /// <summary>
        /// An empty or missing path is ignored; IO and permission errors are swallowed, while any
        /// other exception still propagates.
        /// </summary>
        private static void SilentlyDeleteFile(string? path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Left for the temporary-audio cleanup.
            }
        }

        private async Task ResetBrowserFileInputAsync()
        {
            try
            {
                // Calls the page's JavaScript helper with the input element's id; JavaScript
                // errors and a disconnected circuit are logged by type only.
                await JS.InvokeVoidAsync("transcribe2textFileInput.reset", fileInputId);
            }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException)
            {
                LicenseLog.Warning(
                    "Browser file input reset failed.",
                    ("exceptionType", ex.GetType().FullName));
            }
        }
    }
}
