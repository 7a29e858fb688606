// Stand-in for Apple's AVFoundation and AudioToolbox (the .NET for Mac Catalyst bindings): the audio session,
// the recorder and the player that the Mac audio services call. The recorder is a stand-in microphone: on
// Stop it writes a real WAV in the format asked, as long as the recording ran, holding silence or the
// samples of the WAV that TRANSCRIBE2TEXT_MICROPHONE_WAV names. The player is a stand-in speaker: it reads
// the WAV's duration and moves its position with the clock while playing.
using AudioToolbox;
using Foundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioToolbox
{
    public enum AudioFormatType { LinearPCM }
}

namespace AVFoundation
{
    public enum AVAudioSessionCategory { Playback, Record, PlayAndRecord }

    public sealed class AVAudioSession : NSObject
    {
        private static readonly AVAudioSession Shared = new();

        public AVAudioSessionCategory Category { get; private set; }
        public bool Active { get; private set; }

        public static AVAudioSession SharedInstance() => Shared;

        /// <summary>
        /// Both setters only record the value and always return null in this stub, whereas the
        /// system audio session returns an NSError when it cannot apply the change.
        /// </summary>
        public NSError? SetCategory(AVAudioSessionCategory category)
        {
            Category = category;
            return null;
        }

        public NSError? SetActive(bool active)
        {
            Active = active;
            return null;
        }
    }

    public sealed class AudioSettings
    {
        public AudioFormatType? Format { get; set; }
        public double? SampleRate { get; set; }
        public int? NumberChannels { get; set; }
        public int? LinearPcmBitDepth { get; set; }
        public bool? LinearPcmBigEndian { get; set; }
        public bool? LinearPcmFloat { get; set; }
    }

    public sealed class AVAudioRecorder : NSObject
    {
        private readonly NSUrl url;
        private readonly AudioSettings settings;
        private DateTime? startedAt;

        private AVAudioRecorder(NSUrl url, AudioSettings settings)
        {
            this.url = url;
            this.settings = settings;
        }

        public bool Recording => startedAt is not null;

        public static AVAudioRecorder? Create(NSUrl url, AudioSettings settings, out NSError? error)
        {
            error = Directory.Exists(Path.GetDirectoryName(url.Path)) ? null : new NSError("The recording folder does not exist.");
            return error is null ? new AVAudioRecorder(url, settings) : null;
        }

        /// <summary>
        /// This always returns true, whereas the system recorder returns false when recording
        /// cannot start.
        /// </summary>
        public bool Record()
        {
            startedAt ??= DateTime.UtcNow;
            return true;
        }

        public void Stop()
        {
            if (startedAt is not { } started)
                return;

            startedAt = null;
            var elapsed = DateTime.UtcNow - started;
            var rate = (int)(settings.SampleRate ?? 44100);
            var channels = settings.NumberChannels ?? 1;
            var microphoneWav = Environment.GetEnvironmentVariable("TRANSCRIBE2TEXT_MICROPHONE_WAV");
            using var reader = string.IsNullOrEmpty(microphoneWav) ? null : new WaveFileReader(microphoneWav);
            ISampleProvider samples = reader?.ToSampleProvider() ?? new SilenceProvider(WaveFormat.CreateIeeeFloatWaveFormat(rate, channels)).ToSampleProvider();
            if (samples.WaveFormat.Channels == 2 && channels == 1)
                samples = samples.ToMono();
            if (samples.WaveFormat.SampleRate != rate)
                samples = new WdlResamplingSampleProvider(samples, rate);
            WaveFileWriter.CreateWaveFile16(url.Path, new OffsetSampleProvider(samples) { LeadOut = elapsed }.Take(elapsed));
        }
    }

    public sealed class AVStatusEventArgs(bool status) : EventArgs
    {
        public bool Status { get; } = status;
    }

    public sealed class AVAudioPlayer : NSObject
    {
        private double offset;
        private DateTime? playingSince;
        private Timer? endTimer;

        private AVAudioPlayer(double duration) => Duration = duration;

        public event EventHandler<AVStatusEventArgs>? FinishedPlaying;

        public double Duration { get; }

        public bool Playing => playingSince is not null;

        public double CurrentTime
        {
            get => Math.Min(Duration, offset + (playingSince is { } since ? (DateTime.UtcNow - since).TotalSeconds : 0));
            set
            {
                var playing = Playing;
                Pause();
                offset = Math.Clamp(value, 0, Duration);
                if (playing)
                    Play();
            }
        }

        public static AVAudioPlayer? FromUrl(NSUrl url, out NSError? error)
        {
            try
            {
                using var reader = new WaveFileReader(url.Path);
                error = null;
                return new AVAudioPlayer(reader.TotalTime.TotalSeconds);
            }
            catch (Exception ex)
            {
                error = new NSError(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// This always returns true without opening any audio hardware, whereas the system player
        /// returns false when it cannot prepare.
        /// </summary>
        public bool PrepareToPlay() => true;

        public bool Play()
        {
            if (Playing)
                return true;

            if (offset >= Duration)
                offset = 0;

            playingSince = DateTime.UtcNow;
            endTimer = new Timer(_ =>
            {
                Pause();
                FinishedPlaying?.Invoke(this, new AVStatusEventArgs(true));
            }, null, TimeSpan.FromSeconds(Duration - offset), Timeout.InfiniteTimeSpan);
            return true;
        }

        public void Pause()
        {
            offset = CurrentTime;
            playingSince = null;
            endTimer?.Dispose();
        }

        public void Stop() => Pause();

        public override void Dispose() => endTimer?.Dispose();
    }
}
