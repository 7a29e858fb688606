/*
 * Tears the page down: on Mac Catalyst it schedules cleanup of leftover WAV files without waiting,
 * then stops the playback poller, drops unsaved state, answers any pending prompt with "keep",
 * cancels and releases the transcription source, and stops the player with failures only logged.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Storage;
using Microsoft.AspNetCore.Components;
using Transcribe2Text.Update;
using AppParameters = Transcribe2Text.ApplicationConfiguration.TranscriptionApplicationDefaults;

namespace Transcribe2Text.Components.Pages
{
    public partial class Transcribe : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            if (OperatingSystem.IsMacCatalyst())
            {
                _ = TranscriptionSessionMaintenance.ScheduleLooseTranscriptionWaveCleanupAsync(
                    lastRecordedFile,
                    transcriptionResult?.OriginalPath);
            }

            StopPlaybackTimer();
            hasUnsavedTranscript = false;
            ResolveUnsavedConfirmation(false);

            TranscriptionSessionMaintenance.CancelAndDispose(transcriptionCancellationSource);
            transcriptionCancellationSource = null;
            isCancellingTranscription = false;

            await StopAudioPlaybackSafelyAsync();
        }
    }
}
