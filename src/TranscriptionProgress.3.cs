namespace Transcribe2Text
{
    /// <summary>
    /// Pairs the time transcribed so far with the recording's full length; readonly, so a report
    /// never changes after creation.
    /// </summary>
    public readonly struct TranscriptionProgress(TimeSpan Processed, TimeSpan Total)
    {
        public TimeSpan Processed { get; init; } = Processed;
        public TimeSpan Total { get; init; } = Total;

        public void Deconstruct(out TimeSpan Processed, out TimeSpan Total)
        {
            Processed = this.Processed;
            Total = this.Total;
        }
    }
}
