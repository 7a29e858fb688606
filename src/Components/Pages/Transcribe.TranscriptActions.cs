/*
 * Handles the transcript actions of the transcription page: copying the text, exporting it to a
 * file in a chosen format, clearing it behind an unsaved-changes prompt, and driving playback of
 * the transcribed audio. The flags isProcessing, isUploading and isSaving gate most entry points,
 * so an action started while another runs is ignored. Saving tries the injected file saver first,
 * then falls back to the Documents folder, and clears hasUnsavedTranscript.
 * ConfirmDiscardUnsavedTranscriptAsync awaits a TaskCompletionSource that
 * ResolveUnsavedConfirmation completes. Playback state is read through
 * RefreshAudioPlaybackStateAsync, which a polling loop repeats while audio plays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using CommunityToolkit.Maui.Storage;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Transcribe2Text.Components.Pages
{
    public partial class Transcribe
    {
        /// <summary>
        /// Copies only a transcript that exists, did not fail and has text, and never while a
        /// transcription or save is running; in both branches the button shows the "copied" label
        /// for 1.5 seconds and then returns to "copy".
        /// </summary>
        private async Task CopyTranscript()
        {
            if (!HasTranscription || isProcessing || isSaving)
                return;

            try
            {
                // Yields for one millisecond before any clipboard work, so the rest of the method
                // runs as a continuation of the click handler.
                await Task.Delay(1);

                // On Mac Catalyst the label switches to "copied" and is rendered before the copy
                // is attempted; the native Mac clipboard helper is tried first and the MAUI
                // clipboard is used only when that helper returns false.
                if (OperatingSystem.IsMacCatalyst())
                {
                    SetCopyButtonText(LanguageService.T("copied"));
                    StateHasChanged();

                    bool copiedOnMac = CopyTranscriptToMacClipboard();

                    if (!copiedOnMac)
                    {
                        await Clipboard.Default.SetTextAsync(TranscriptionText);
                        // The status message is set only on the fallback path, so a successful
                        // native copy leaves statusMessage as it was.
                        statusMessage = "Transcript copied to clipboard.";
                    }

                    await Task.Delay(1500);
                    SetCopyButtonText(LanguageService.T("copy"));
                    StateHasChanged();

                    return;
                }

                await Clipboard.Default.SetTextAsync(TranscriptionText);

                SetCopyButtonText(LanguageService.T("copied"));
                statusMessage = "Transcript copied to clipboard.";

                StateHasChanged();

                await Task.Delay(1500);

                SetCopyButtonText(LanguageService.T("copy"));
                StateHasChanged();
            }
            catch
            {
                // Any exception from either clipboard call lands here; the button label stays
                // whatever it was at the moment of failure.
                statusMessage = "Failed to copy transcript.";
            }
        }

        /// <summary>
        /// The Save button only opens or closes the format menu; the file is written when a format
        /// is picked from that menu.
        /// </summary>
        private async Task SaveTranscript()
        {
            ToggleSaveFormats();
            await Task.CompletedTask;
        }

        private async Task SelectAndSaveTranscriptionFormat(TranscriptionExportFormat format)
        {
            // Format choices are ignored while the unsaved-changes dialog is open.
            if (showUnsavedConfirmation)
                return;

            await SaveCurrentTranscriptionFormat(format);
        }

        /// <summary>
        /// Builds the export text and a file name of SuggestedOutputFileName plus the format's
        /// extension, e.g. "meeting" with "txt" gives "meeting.txt". isSaving blocks re-entry, and
        /// the finally block restores the flag and the button on every outcome.
        /// </summary>
        private async Task SaveCurrentTranscriptionFormat(TranscriptionExportFormat format)
        {
            if (!HasTranscription || isSaving || isProcessing)
                return;

            try
            {
                isSaving = true;
                SetSaveButtonText(LanguageService.T("saving"));
                StateHasChanged();

                // The null-forgiving operator rests on the HasTranscription check above, which
                // requires transcriptionResult to be non-null.
                string content = transcriptionResult!.Format(format, includeTimestamps);
                string fileName = transcriptionResult.SuggestedOutputFileName + "." + TranscriptionExportFormats.GetExtension(format);
                bool saved = false;

                // The text is handed over as UTF-8 bytes; a null result or one that reports
                // failure leaves saved false, which sends the code to the fallback below.
                if (FileSaver is not null)
                {
                    using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
                    var result = await FileSaver.SaveAsync(fileName, stream, new CancellationToken());

                    if (result is not null && result.IsSuccessful)
                    {
                        saved = true;
                    }
                }

                // Fallback: writes the text into the user's Documents folder under the same name,
                // replacing any file already there, and on iOS and Android then opens the share
                // sheet for that file.
                if (!saved)
                {
                    var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    var path = Path.Combine(folder, fileName);

                    await File.WriteAllTextAsync(path, content);

                    if (OperatingSystem.IsIOS() || OperatingSystem.IsAndroid())
                        await Share.Default.RequestAsync(new ShareFileRequest(fileName, new ShareFile(path)));
                }

                // Reached after either path, so the transcript counts as saved even when it went
                // to the fallback folder.
                hasUnsavedTranscript = false;
                statusMessage = $"Arquivo {TranscriptionExportFormats.GetDisplayName(format)} salvo.";
            }
            catch (Exception ex)
            {
                // The user sees a generic message, rewritten by the license service when it
                // implements IUserFacingLicenseOperationMessage; the log gets the exception plus
                // export details, with zero or an empty string when no result exists.
                statusMessage = LicenseService is IUserFacingLicenseOperationMessage userFacing
                    ? userFacing.BuildUserFacingFailureMessage("Não foi possível salvar a transcrição.")
                    : "Não foi possível salvar a transcrição.";
                LicenseLog.Error(
                    ex,
                    "Transcript export failed.",
                    ("format", TranscriptionExportFormats.GetDisplayName(format)),
                    ("timestampsRequested", includeTimestamps),
                    ("segmentCount", transcriptionResult?.Segments.Count ?? 0),
                    ("speechDurationSeconds", transcriptionResult?.DurationSeconds ?? 0),
                    ("outputName", transcriptionResult?.SuggestedOutputFileName ?? ""));
            }
            finally
            {
                isSaving = false;
                SetSaveButtonText(LanguageService.T("save"));
                StateHasChanged();
            }
        }

        /// <summary>
        /// By default asks before discarding unsaved edits; passing false clears without asking.
        /// Every transcript field and both button labels are reset and rendered before playback
        /// stops and the temporary audio is cleaned up.
        /// </summary>
        private async Task ClearTranscription(bool confirmUnsavedChanges = true)
        {
            if (confirmUnsavedChanges &&
                !await ConfirmDiscardUnsavedTranscriptAsync(taskFinished: true))
            {
                return;
            }

            transcriptionResult = null;
            statusMessage = "Selecione ou grave um áudio para transcrever.";
            uploadProgress = 0;
            isSaving = false;
            showSaveFormats = false;
            hasUnsavedTranscript = false;
            isEditingTranscript = false;
            transcriptionReportError = null;
            SetCopyButtonText(LanguageService.T("copy"));
            SetSaveButtonText(LanguageService.T("save"));
            StateHasChanged();
            // stateChanged is false so this call does not request another render after the one
            // just above.
            await StopAudioPlaybackAsync(stateChanged: false, cleanupTemporaryAudio: true);
        }

        /// <summary>
        /// Returns true at once when nothing unsaved exists. Otherwise it shows the dialog and
        /// suspends until ResolveUnsavedConfirmation completes the task: true means discard, false
        /// means keep.
        /// </summary>
        private async Task<bool> ConfirmDiscardUnsavedTranscriptAsync(bool taskFinished = false)
        {
            if (!hasUnsavedTranscript || !HasTranscription)
                return true;

            // A prompt that is already pending is answered "keep" first, so its awaiting caller
            // resumes instead of waiting on a source that no longer has a dialog.
            ResolveUnsavedConfirmation(false);

            // RunContinuationsAsynchronously keeps the awaiting caller from running inline inside
            // ResolveUnsavedConfirmation's TrySetResult call.
            var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            unsavedConfirmationSource = source;
            // taskFinished selects the wording for a prompt raised after a task ended;
            // ClearTranscription passes true.
            unsavedConfirmationMessage = taskFinished
                ? "A tarefa terminou e foram feitas alterações que ainda não foram salvas. Se descartar a transcrição, as alterações serão perdidas."
                : "Existe uma transcrição com alterações não salvas. Se descartar, as alterações serão perdidas.";
            showUnsavedConfirmation = true;
            StateHasChanged();

            return await source.Task;
        }

        /// <summary>
        /// Saves a copy of the current transcription's audio by forwarding to the maintenance
        /// helper; the token comes first to match that helper's signature, and preferredAttempts is
        /// passed through unchanged.
        /// </summary>
        [SuppressMessage(
            "Design",
            "CA1068:Cancellation token parameters should come last",
            Justification = "TranscriptionSessionMaintenance's audio copy helpers take the cancellation token first.")]
        private Task<bool> SaveTranscriptionAudioCopyAsync(
            CancellationToken cancellationToken,
            IReadOnlyList<TemporaryTranscriptionAudioAttempt>? preferredAttempts = null)
        {
            return TranscriptionSessionMaintenance.SaveCurrentTranscriptionAudioAsync(
                transcriptionResult,
                cancellationToken,
                preferredAttempts);
        }

        /// <summary>
        /// Overload for audio supplied as a stream factory; progress is shown only when a
        /// transcription result exists. The result is read into a local once, so the null check and
        /// the argument use the same value.
        /// </summary>
        private Task<bool> SaveTranscriptionAudioCopyAsync(
            string? extensionLabel,
            Func<Stream> openRead,
            CancellationToken cancellationToken)
        {
            var result = transcriptionResult;
            return TranscriptionSessionMaintenance.SaveTranscriptionAudioCopyAsync(
                result,
                extensionLabel,
                openRead,
                cancellationToken,
                showProgress: result is not null);
        }

        /// <summary>
        /// Returns the helper's bool; CopyTranscript treats false as the signal to use the MAUI
        /// clipboard instead.
        /// </summary>
        private bool CopyTranscriptToMacClipboard()
        {
            return TranscriptionSessionMaintenance.CopyTranscriptToMacClipboard(TranscriptionText);
        }

        private void SetCopyButtonText(string text)
        {
            copyButtonText = text;
        }

        private void SetSaveButtonText(string text)
        {
            saveButtonText = text;
        }

        /// <summary>
        /// One button toggles playback: pauses when audio is playing, otherwise resumes; ignored
        /// while the page is busy.
        /// </summary>
        private async Task PlayTranscriptionAudioAsync()
        {
            if (isProcessing || isUploading || isSaving)
                return;

            if (isAudioPlaying)
            {
                await PauseAudioPlaybackAsync();
                return;
            }

            await ResumeAudioPlaybackAsync();
        }

        private async Task PauseAudioPlaybackAsync()
        {
            if (isProcessing || isUploading || isSaving)
                return;

            // Marks playback as available and clears any earlier error before calling the player,
            // so the controls show again.
            audioPlaybackAvailable = true;
            audioPlaybackError = "";
            await AudioPlayback.PauseAsync();
            await RefreshAudioPlaybackStateAsync();
            StateHasChanged();
        }

        private async Task ResumeAudioPlaybackAsync()
        {
            if (isProcessing || isUploading || isSaving)
                return;

            audioPlaybackAvailable = true;
            audioPlaybackError = "";
            await AudioPlayback.ResumeAsync();
            await RefreshAudioPlaybackStateAsync();
            // The poller is stopped and restarted only when the player reports it is playing;
            // otherwise one render shows the new state, since no loop will render it.
            StopPlaybackTimer();
            if (isAudioPlaying)
                StartPlaybackTimer();
            else
                StateHasChanged();
        }

        /// <summary>
        /// Seeking is ignored while busy and after StopAudioPlaybackAsync, which clears
        /// audioPlaybackAvailable.
        /// </summary>
        private async Task SeekAudioPlaybackAsync(TimeSpan position)
        {
            if (isProcessing || isUploading || isSaving || !audioPlaybackAvailable)
                return;

            try
            {
                audioPlaybackError = "";
                await AudioPlayback.SeekAsync(position);
                await RefreshAudioPlaybackStateAsync();
                StateHasChanged();
            }
            catch (PlatformNotSupportedException)
            {
                // A platform without seek support gets a fixed message; any other failure shows
                // the exception message.
                audioPlaybackError = "Sincronização indisponível nesta plataforma.";
                StateHasChanged();
            }
            catch (Exception ex)
            {
                audioPlaybackError = $"Não foi possível reproduzir o áudio: {ex.Message}";
                StateHasChanged();
            }
        }

        private async Task SeekAudioPlaybackAsync(ChangeEventArgs args)
        {
            // The slider value is parsed as invariant-culture seconds, so "12.5" means 12.5
            // seconds in any locale; a null or unparsable value is ignored.
            if (!double.TryParse(args.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                return;

            await SeekAudioPlaybackAsync(TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// cleanupTemporaryAudio routes through the guarded stop, which logs instead of throwing;
        /// the plain stop lets an exception reach the caller. Afterwards every playback field is
        /// reset and the poller stops.
        /// </summary>
        private async Task StopAudioPlaybackAsync(bool stateChanged = true, bool cleanupTemporaryAudio = false)
        {
            if (cleanupTemporaryAudio)
                await StopAudioPlaybackSafelyAsync();
            else
                await AudioPlayback.StopAsync();

            audioPlaybackAvailable = false;
            isAudioPlaying = false;
            audioPlaybackError = "";
            // Clearing both indexes removes the highlight and drops any scroll still queued for
            // OnAfterRenderAsync.
            activePlaybackSegmentIndex = null;
            pendingPlaybackSegmentScrollIndex = null;
            StopPlaybackTimer();

            if (stateChanged)
                StateHasChanged();
        }

        /// <summary>
        /// Reads the player's state into the page; the highlighted block follows the position.
        /// </summary>
        private Task RefreshAudioPlaybackStateAsync()
        {
            var position = AudioPlayback.Position;
            isAudioPlaying = AudioPlayback.IsPlaying;
            playbackPositionSeconds = position.TotalSeconds;
            // The segment update uses the freshly read playing flag, so a paused or stopped player
            // clears the highlighted segment.
            UpdateActiveSegmentForAutoScroll(position, isAudioPlaying);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Refreshes the playback state four times a second until playback stops or the token is
        /// cancelled.
        /// </summary>
        private async Task DispatchPlaybackUpdatesAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The loop also ends when a refresh finds the player no longer playing. The state
                // update and render go through InvokeAsync because the loop continues after
                // Task.Delay outside the component's dispatcher.
                while (!cancellationToken.IsCancellationRequested && isAudioPlaying)
                {
                    await Task.Delay(250, cancellationToken);
                    await InvokeAsync(async () =>
                    {
                        await RefreshAudioPlaybackStateAsync();
                        StateHasChanged();
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Stopped by StopPlaybackTimer.
            }
        }

        private async Task StopAudioPlaybackSafelyAsync()
        {
            try
            {
                await AudioPlayback.StopAsync();
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, not its message.
                LicenseLog.Warning(
                    "Audio playback stop or cleanup failed.",
                    ("exceptionType", ex.GetType().FullName));
            }
        }
    }
}
