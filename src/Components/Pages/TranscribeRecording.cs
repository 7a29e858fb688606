/*
 * Implements the record button as a two-state toggle: the first press starts a new recording
 * session, the second stops it and transcribes the file. Starting a session asks about unsaved
 * edits, then cancels any running transcription, deletes the previous session's audio and clears
 * the transcript state. Stopping converts the WAV with FFmpeg on Windows and Linux when it is
 * available and hands the result to TranscribeRecordedAudio. A failure on either path resets the
 * button to its idle label.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Transcribe2Text.Components.Pages
{
    public partial class Transcribe
    {
        /// <summary>
        /// Ignored while the unsaved-changes dialog is open. The prompt is asked only on the press
        /// that starts recording, and before the busy check, so a busy page returns only after the
        /// user has answered.
        /// </summary>
        [SuppressMessage(
            "Reliability",
            "CA2000:Dispose objects before losing scope",
            Justification = "The response stream is returned to MAUI's file exporter, which owns and disposes it.")]
        [SuppressMessage(
            "Design",
            "MA0051:Method is too long",
            Justification = "The new-session guard preserves the established confirmation, recording, upload, and transcription states together.")]
        private async Task ToggleRecording()
        {
            if (showUnsavedConfirmation)
                return;

            // Captured before any await; true on the press that starts a recording.
            var isNewRecordingSession = !isRecording;
            if (isNewRecordingSession &&
                !await ConfirmDiscardUnsavedTranscriptAsync())
            {
                return;
            }

            if (isUploading || isProcessing || isSaving)
                return;

            try
            {
                if (isRecording)
                {
                    // PARAR E TRANSCREVER
                    string? path = await Recorder.StopRecordingAsync();

                    // lastRecordedFile takes the path even when it is null, and the button reads
                    // "Transcrever" while transcription runs.
                    lastRecordedFile = path;
                    isRecording = false;
                    buttonText = "Transcrever";

                    await TranscribeStoppedRecordingAsync(path);
                }
                else
                {
                    if (isNewRecordingSession)
                        await ResetCurrentTranscriptionSessionAsync();

                    // On a new session the stop also cleans up temporary audio, and the upload
                    // state is reset with it.
                    await StopAudioPlaybackAsync(stateChanged: false, cleanupTemporaryAudio: isNewRecordingSession);
                    isUploading = false;
                    uploadProgress = 0;

                    lastRecordedFile = null;
                    transcriptionResult = null;
                    hasUnsavedTranscript = false;
                    showSaveFormats = false;
                    isEditingTranscript = false;

                    statusMessage = LanguageService.Text(
                        "Gravando... Confirme as permissões caso o sistema solicite.",
                        "Recording... Confirm permissions if the system asks.");

                    // The flags flip only after StartRecordingAsync returns, so a failed start
                    // leaves isRecording false.
                    await Recorder.StartRecordingAsync();

                    isRecording = true;
                    buttonText = "Parar";
                }
            }
            catch (Exception ex)
            {
                statusMessage = LicenseService is IUserFacingLicenseOperationMessage userFacing
                    ? userFacing.BuildUserFacingFailureMessage(LanguageService.T("RecordingStartFailed"))
                    : LanguageService.T("RecordingStartFailed");
                // One handler covers both start and stop-and-transcribe failures, and it always
                // returns the button to "Gravar" and clears the processing flag.
                LicenseLog.Error(ex, "Recording or transcription failed.");
                isRecording = false;
                isProcessing = false;
                buttonText = "Gravar";
            }
        }

        /// <summary>
        /// Ends the previous session before a new recording: a running transcription is cancelled,
        /// its playback stopped and its temporary audio deleted.
        /// </summary>
        private async Task ResetCurrentTranscriptionSessionAsync()
        {
            TranscriptionSessionMaintenance.CancelAndDispose(transcriptionCancellationSource);
            transcriptionCancellationSource = null;
            isCancellingTranscription = false;
            transcriptionReportError = null;

            await StopAudioPlaybackSafelyAsync();
            // Deletes both the last recorded or imported file and the transcript's original audio;
            // missing paths are ignored.
            SilentlyDeleteFile(lastRecordedFile);
            SilentlyDeleteFile(transcriptionResult?.OriginalPath);
        }

        /// <summary>
        /// A null, empty or vanished path only shows "no audio" and transcribes nothing.
        /// isProcessing is set before conversion, so the page stays busy through it.
        /// </summary>
        private async Task TranscribeStoppedRecordingAsync(string? path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                isProcessing = true;
                statusMessage = "Preparando o audio para transcricao...";
                StateHasChanged();

                if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
                {
                    statusMessage = "Convertendo WAV para formato Whisper com FFmpeg...";
                    StateHasChanged();

                    var ffmpegPath = await TryGetFFmpegPathAsync();
                    if (!string.IsNullOrWhiteSpace(ffmpegPath))
                    {
                        var whisperPath = await ConvertAudioToWhisperWaveAsync(
                            path,
                            ffmpegPath);

                        // When conversion produced a different file, the raw WAV is deleted and
                        // lastRecordedFile now points to the converted file, so later cleanup
                        // targets it.
                        if (!string.Equals(Path.GetFullPath(whisperPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                        {
                            SilentlyDeleteFile(path);
                            path = whisperPath;
                            lastRecordedFile = whisperPath;
                        }
                    }
                }

                await TranscribeRecordedAudio(path);
            }
            else
            {
                statusMessage = LanguageService.Text("Nenhum audio encontrado.", "No audio found.");
            }
        }
    }
}
