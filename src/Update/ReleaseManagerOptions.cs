using System.Diagnostics;

namespace Transcribe2Text.Update;

public sealed class ReleaseManagerOptions
{
    public string AppName { get; set; } = string.Empty;

    /// <summary>
    /// Names the release asset when none carries UpdateFileName exactly.
    /// </summary>
    public string AssetName { get; set; } = string.Empty;

    public string GitHubRepositoryUrl { get; set; } = string.Empty;

    /// <summary>
    /// The file name of the release asset that an update downloads.
    /// </summary>
    public string UpdateFileName { get; set; } = string.Empty;

    public TraceSource? TraceSource { get; set; }
}
