/*
 * Plays one local audio file at a time through AVAudioPlayer. TryPrepareAsync replaces any loaded
 * player and returns false when the file is missing or cannot be prepared. Pause, resume and seek
 * then act on that player, and StopAsync releases it. IsPlaying is tracked by hand and cleared
 * when playback finishes.
 */
using AVFoundation;
using Foundation;

namespace Transcribe2Text;

public sealed class MacAudioPlaybackService : IAudioPlaybackService
{
    private AVAudioPlayer? player;

    public bool IsLoaded { get; private set; }
    public bool IsPlaying { get; private set; }

    /// <summary>
    /// Reads zero when nothing is loaded.
    /// </summary>
    public TimeSpan Position => TimeSpan.FromSeconds(player?.CurrentTime ?? 0);
    public TimeSpan Duration => TimeSpan.FromSeconds(player?.Duration ?? 0);

    public Task<bool> TryPrepareAsync(string? path)
    {
        UnloadCore();
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            player = AVAudioPlayer.FromUrl(NSUrl.FromFilename(path), out var error);
            if (player is not null && error is null && player.PrepareToPlay())
            {
                // Clears IsPlaying when playback reaches the end on its own.
                player.FinishedPlaying += (_, _) => IsPlaying = false;
                IsLoaded = true;
                return Task.FromResult(true);
            }
        }

        // Releases a player that was created but failed to prepare, leaving the service unloaded.
        UnloadCore();
        return Task.FromResult(false);
    }

    public Task PauseAsync()
    {
        player?.Pause();
        IsPlaying = false;
        return Task.CompletedTask;
    }

    public Task ResumeAsync()
    {
        // With no player, Play is not called and IsPlaying stays false.
        IsPlaying = player?.Play() == true;
        return Task.CompletedTask;
    }

    public Task SeekAsync(TimeSpan position)
    {
        if (player is null)
            throw new InvalidOperationException("No audio is loaded.");

        // Out-of-range positions are clamped. For example, -3 s becomes 0, and 200 s on a 120 s
        // file becomes 120.
        player.CurrentTime = Math.Clamp(position.TotalSeconds, 0, player.Duration);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        UnloadCore();
        return Task.CompletedTask;
    }

    private void UnloadCore()
    {
        player?.Stop();
        player?.Dispose();
        player = null;
        IsLoaded = false;
        IsPlaying = false;
    }
}
