/*
 * Declares the state of the transcription page routed at /transcribe and the small members that
 * keep it consistent. Flags track recording, upload, processing and saving; IsBusy combines them,
 * and HasTranscription defines when a usable transcript exists, which most actions check first. On
 * first render the license and local-engine check starts without being awaited and the drop zone
 * is wired through JavaScript; later renders scroll to the segment that playback queued. Editing a
 * segment marks the transcript unsaved, and the unsaved-changes dialog is answered through
 * ResolveUnsavedConfirmation.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Transcribe2Text.Services.Licensing;
using CommunityToolkit.Maui.Storage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Transcribe2Text.Components.Pages
{
    [Route("/transcribe")]
    public partial class Transcribe : ComponentBase, IAsyncDisposable
    {
        // Estado da gravação
        private bool isRecording = false;
        /// <summary>
        /// Set by the startup license check and refreshed by the background sync.
        /// </summary>
        private bool canUseApp = false;
        private bool licenseChecked = false;

        // Textos da UI
        private string buttonText = "Gravar";
        private string statusMessage = "";
        /// <summary>
        /// Path of the latest recording or imported file, updated to the converted file when FFmpeg
        /// produced one; a new recording session deletes it.
        /// </summary>
        private string? lastRecordedFile;
        /// <summary>
        /// Null when no transcript exists; a failed document is still stored here, with Failed set.
        /// </summary>
        private TranscriptionDocument? transcriptionResult;

        // Upload
        private bool isUploading = false;
        private bool isProcessing = false;
        private bool automaticParagraphFormatting = false;
        private bool includeTimestamps = false;
        private string namesAndTerms = "";

        // Botões / menus adicionais
        private bool isSaving = false;
        private bool showSaveFormats = false;
        private bool hasUnsavedTranscript = false;
        private bool showUnsavedConfirmation = false;
        private string unsavedConfirmationMessage = "";
        /// <summary>
        /// Completion source of the pending unsaved-changes prompt; null when no prompt waits.
        /// </summary>
        private TaskCompletionSource<bool>? unsavedConfirmationSource;
        private bool isEditingTranscript = false;

        // Reprodução / sincronização
        private bool audioPlaybackAvailable = false;
        private bool isAudioPlaying = false;
        private string audioPlaybackError = "";
        /// <summary>
        /// Cancels the playback polling loop; null when no loop runs.
        /// </summary>
        private CancellationTokenSource? playbackTimerCancellationSource;
        /// <summary>
        /// Index of the highlighted segment during playback; null when nothing is highlighted.
        /// </summary>
        private int? activePlaybackSegmentIndex;
        /// <summary>
        /// Segment queued for scrolling on the next render; OnAfterRenderAsync consumes and clears
        /// it.
        /// </summary>
        private int? pendingPlaybackSegmentScrollIndex;
        private double playbackPositionSeconds;

        // Progresso do upload
        private int uploadProgress = 0;
        /// <summary>
        /// 1 GiB, i.e. 1,073,741,824 bytes, the cap passed to the browser file stream.
        /// </summary>
        private const long MaxUploadSize = 1024L * 1024L * 1024L;

        private bool IsBusy => isRecording || isUploading || isProcessing || isSaving;

        /// <summary>
        /// True while a transcription cancellation source exists or any busy flag is set.
        /// </summary>
        private bool HasActiveTranscription => transcriptionCancellationSource is not null || isProcessing || IsBusy;

        /// <summary>
        /// A transcript counts only when it exists, did not fail and has text.
        /// </summary>
        private bool HasTranscription =>
            transcriptionResult is not null &&
            !transcriptionResult.Failed &&
            transcriptionResult.HasText;

        private string TranscriptionText =>
            HasTranscription
                ? transcriptionResult!.Text
                : "";

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, so 75.5 becomes "75.5"; a
        /// missing result or a duration of zero or less gives "0".
        /// </summary>
        private string PlaybackDurationSeconds =>
            transcriptionResult is null || transcriptionResult.DurationSeconds <= 0
                ? "0"
                : transcriptionResult.DurationSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Unsaved changes take precedence over the audio-removed note; while editing, the editing
        /// message shows whether or not a transcript exists.
        /// </summary>
        private string TranscriptStatusText
        {
            get
            {
                if (HasTranscription && !isEditingTranscript)
                {
                    return hasUnsavedTranscript
                        ? "Seu discurso foi convertido em texto pela IA. As alterações ainda não foram salvas."
                        : transcriptionResult!.AudioRemovedAfterProcessing
                            ? "Seu discurso foi convertido em texto pela IA. O arquivo de áudio foi removido no fechamento do aplicativo."
                            : "Seu discurso foi convertido em texto pela IA.";
                }

                return isEditingTranscript
                    ? "A transcrição está sendo editada. As alterações ficam pendentes até a confirmação."
                    : "Texto exibido em blocos editáveis.";
            }
        }

        private string DisplayVersion { get; } = AppVersionProvider.GetDisplayVersion();

        private const string dropZoneId = "transcribe-dropzone";
        private const string fileInputId = "transcribe-file-input";
        private const string TranscriptionSupportUrl = "https://speech-help.example/support";

        // Textos dos botões de ação
        private string copyButtonText = LanguageService.T("copy");
        private string saveButtonText = LanguageService.T("save");

        private string? transcriptionReportError;
        /// <summary>
        /// Non-null from the start of TranscribeRecordedAudio until its cleanup, a session reset or
        /// disposal.
        /// </summary>
        private CancellationTokenSource? transcriptionCancellationSource;
        private bool isCancellingTranscription = false;

        // Serviços injetados
        [Inject] private Transcribe2Text.Services.Licensing.ILicenseService LicenseService { get; set; } = default!;
        [Inject] private NavigationManager NavigationManager { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private WhisperLocalService Whisper { get; set; } = default!;
        [Inject] private IAudioPlaybackService AudioPlayback { get; set; } = default!;
        [Inject] private IAudioRecorderService Recorder { get; set; } = default!;
        [Inject] private IFileSaver FileSaver { get; set; } = default!;

        /// <summary>
        /// Edits are only tracked once a usable transcript exists.
        /// </summary>
        private void MarkTranscriptUnsaved()
        {
            if (!HasTranscription)
                return;

            hasUnsavedTranscript = true;
        }

        /// <summary>
        /// Ignored when nothing is busy or a cancel is already in progress. Any pending prompt is
        /// answered "keep" before the token is signalled; the flag stays set until
        /// TranscribeRecordedAudio or a session reset clears it.
        /// </summary>
        private void CancelTranscription()
        {
            if (!IsBusy || isCancellingTranscription)
                return;

            ResolveUnsavedConfirmation(false);
            isCancellingTranscription = true;
            transcriptionCancellationSource?.Cancel();
            StateHasChanged();
        }

        private void ResolveUnsavedConfirmation(bool discardTranscript)
        {
            // Dialog fields are cleared before the task completes, and TrySetResult tolerates a
            // source that was already completed.
            var source = unsavedConfirmationSource;
            unsavedConfirmationSource = null;
            showUnsavedConfirmation = false;
            unsavedConfirmationMessage = "";
            source?.TrySetResult(discardTranscript);
        }

        private void HandleUnsavedDialogKeyDown(KeyboardEventArgs args)
        {
            if (!showUnsavedConfirmation)
                return;

            // Escape answers the prompt with "keep".
            if (args.Key is "Escape" or "Esc")
                ResolveUnsavedConfirmation(false);
        }

        private void ToggleSaveFormats()
        {
            showSaveFormats = !showSaveFormats;
        }

        private void ToggleTranscriptEditor()
        {
            if (!HasTranscription)
                return;

            isEditingTranscript = !isEditingTranscript;
        }

        private void UpdateSegmentText(int segmentIndex, string text)
        {
            // An out-of-range index is ignored, and text equal by ordinal comparison does not mark
            // the transcript unsaved; the segment is changed in place.
            if (transcriptionResult is null ||
                segmentIndex < 0 ||
                segmentIndex >= transcriptionResult.Segments.Count)
            {
                return;
            }

            var segment = transcriptionResult.Segments[segmentIndex];
            if (string.Equals(segment.Text, text, StringComparison.Ordinal))
                return;

            segment.Text = text;
            MarkTranscriptUnsaved();
        }

        private void StartPlaybackTimer()
        {
            // Any previous loop is cancelled first, so at most one polling loop runs; the new loop
            // is started without awaiting.
            StopPlaybackTimer();

            var cancellationSource = new CancellationTokenSource();
            playbackTimerCancellationSource = cancellationSource;

            _ = DispatchPlaybackUpdatesAsync(cancellationSource.Token);
        }

        private void StopPlaybackTimer()
        {
            if (playbackTimerCancellationSource is { } source)
            {
                // Cancelled before disposal so the running loop sees the cancellation and exits.
                source.Cancel();
                source.Dispose();
            }

            playbackTimerCancellationSource = null;
        }

        private void UpdateActiveSegmentForAutoScroll(TimeSpan position, bool playing)
        {
            // Clears the highlight when playback is not running, no result exists or no segment
            // covers the position.
            if (!playing ||
                transcriptionResult is null ||
                !AudioPlaybackTimeCalculator.TryGetActiveSegmentIndex(
                    position,
                    transcriptionResult.Segments,
                    out var currentIndex))
            {
                activePlaybackSegmentIndex = null;
                return;
            }

            // The first segment found is highlighted without scrolling.
            if (!activePlaybackSegmentIndex.HasValue)
            {
                activePlaybackSegmentIndex = currentIndex.Value;
                return;
            }

            if (activePlaybackSegmentIndex.Value == currentIndex.Value)
                return;

            // Scrolling is queued only when playback moves to the next segment in order or leaves
            // the last one: 3 to 4 scrolls to 4, while a jump from 3 to 7 moves the highlight
            // without scrolling.
            var previousIndex = activePlaybackSegmentIndex.Value;
            activePlaybackSegmentIndex = currentIndex.Value;

            if (previousIndex < transcriptionResult.Segments.Count - 1 &&
                previousIndex + 1 != currentIndex.Value)
            {
                return;
            }

            pendingPlaybackSegmentScrollIndex = currentIndex.Value;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // The license and engine check runs without being awaited, so the drop zone is
                // initialized right away.
                _ = EnsureLocalTranscriptionReadyAsync();

                await JS.InvokeVoidAsync("transcribe2textDropZone.initialize", dropZoneId, fileInputId);
            }

            // Scrolls only while playback is available; the index is cleared before the JavaScript
            // call so each queued scroll runs once.
            if (audioPlaybackAvailable &&
                pendingPlaybackSegmentScrollIndex is { } segmentIndex)
            {
                pendingPlaybackSegmentScrollIndex = null;
                await JS.InvokeVoidAsync(
                    "transcribe2textAudioSync.scrollToSegment",
                    $"transcript-segment-{segmentIndex}");
            }
        }

        /// <summary>
        /// Checks license access first and, without access, shows a message and navigates to the
        /// license page. With access it checks the local engine, restores the bundled tool when it
        /// is missing or built for another architecture, logs the result and starts a background
        /// license sync. Any exception denies access.
        /// </summary>
        private async Task EnsureLocalTranscriptionReadyAsync()
        {
            try
            {
                // Executa no startup:
                // 1) valida estado local de licença/trial
                var state = await LicenseService.EnsureLocalTrialInitializedAsync();

                canUseApp = LicenseService.HasValidAccess(state);
                licenseChecked = true;

                if (!canUseApp)
                {
                    statusMessage = "Seu teste terminou. Para continuar a transcrição, adicione uma licença.";
                    StateHasChanged();

                    NavigationManager.NavigateTo(Constants.LicenseUrl);
                    return;
                }

                // Camada local: primeiro módulo instalado/configurado, sem baixar Whisper no startup.
                statusMessage = "Preparando transcrição local...";
                StateHasChanged();

                var localStatus = await Whisper.CheckLocalStatusAsync();

                // Other setup issues only display the service's message; no model is downloaded
                // here.
                if (localStatus.IsReady)
                {
                    statusMessage = "Transcrição local pronta.";
                }
                else if (localStatus.Issues.Exists(issue =>
                             issue.Code == WhisperLocalSetupIssueCodes.ToolMissing ||
                             issue.Code == WhisperLocalSetupIssueCodes.ToolArchitectureMismatch))
                {
                    statusMessage = "Componente de transcrição incompleto. Preparando correção local...";
                    StateHasChanged();

                    var restored = await Whisper.TryRestoreBundledToolAsync();

                    if (restored)
                        statusMessage = "Transcrição local pronta.";
                    else
                        statusMessage = $"Componente de transcrição incompleto. {localStatus.UserMessage}";
                }
                else
                {
                    // Não baixar modelos automaticamente no startup.
                    // O download por modelo deverá vir de uma tela/menu/ação do usuário.
                    statusMessage = localStatus.UserMessage;
                }

                Console.WriteLine("[TRANSCRIBE] " + statusMessage);

                LicenseLog.Info(
                    "Transcription access check completed.",
                    ("status", state.Status),
                    ("isTransient", state.IsTransient),
                    ("hasValidAccess", canUseApp),
                    ("localAsrReady", localStatus.IsReady),
                    ("localAsrIssueCodes", WhisperLocalService.FormatIssueCodes(localStatus.Issues)));

                // Sincroniza com a nuvem em segundo plano, sem bloquear a tela.
                _ = SyncLicenseInBackgroundAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[TRANSCRIBE] Falha ao verificar licença.");
                Console.WriteLine(ex.ToString());

                // A failed check leaves the app unusable but marks the check as done.
                canUseApp = false;
                licenseChecked = true;
                statusMessage = LicenseService is IUserFacingLicenseOperationMessage userFacing
                    ? userFacing.BuildUserFacingFailureMessage("Nao foi possivel verificar sua licenca. Tente novamente.")
                    : "Nao foi possivel verificar sua licenca. Tente novamente.";

                LicenseLog.Error(ex, "Unexpected transcription startup license check failure.");

                StateHasChanged();
            }
        }

        /// <summary>
        /// Re-runs the same license initialization off the UI thread, then applies the result on
        /// the main thread. The expiry message is shown only when the page is idle, so a running
        /// operation keeps its status text. Failures are logged by exception type and otherwise
        /// ignored.
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1031:Do not catch general exception types",
            Justification = "Background license synchronization is intentionally non-blocking and fail-safe.")]
        private async Task SyncLicenseInBackgroundAsync()
        {
            try
            {
                var refreshedState = await LicenseService.EnsureLocalTrialInitializedAsync().ConfigureAwait(false);

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    canUseApp = LicenseService.HasValidAccess(refreshedState);
                    licenseChecked = true;

                    if (!canUseApp && !IsBusy)
                    {
                        statusMessage = "Seu teste terminou. Para continuar a transcrição, adicione uma licença.";
                    }

                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                LicenseLog.Warning(
                    "Background license sync failed.",
                    ("exceptionType", ex.GetType().FullName));
            }
        }
    }
}
