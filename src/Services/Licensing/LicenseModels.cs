namespace Transcribe2Text.Services.Licensing;

/// <summary>
/// What the app knows locally about its licence and trial. IsTransient marks a state that the
/// licence server could not confirm this time.
/// </summary>
public sealed record LicenseLocalState
{
    public string Status { get; init; } = "none";
    public DateTimeOffset? TrialEndsAt { get; init; }
    public string? LicensedVersion { get; init; }
    public bool IsAuthorizedForCurrentVersion { get; init; }
    public bool IsTransient { get; init; }
}

public sealed record LicenseOperationResult(bool Success, string Message, LicenseLocalState State);

public interface IUserFacingLicenseOperationMessage
{
    string BuildUserFacingFailureMessage(string message);
}

public interface ILicenseService
{
    Task<LicenseLocalState> GetLocalStateAsync();

    Task<LicenseLocalState> EnsureLocalTrialInitializedAsync();

    bool HasValidAccess(LicenseLocalState state);

    Task<LicenseOperationResult> ApplyLicenseKeyAsync(string licenseKey);

    Task ClearLicenseAsync();
}

/// <summary>
/// Writes licence and app events to the console as a message followed by name=value pairs.
/// </summary>
public static class LicenseLog
{
    public static void Info(string message, params (string Name, object? Value)[] values) => Write("INFO", message, values);

    public static void Warning(string message, params (string Name, object? Value)[] values) => Write("WARN", message, values);

    public static void Error(Exception exception, string message, params (string Name, object? Value)[] values)
        => Write("ERROR", $"{message} {exception.GetType().Name}: {exception.Message}", values);

    private static void Write(string level, string message, (string Name, object? Value)[] values)
        => Console.WriteLine($"[LICENSE] {level} {message}{string.Concat(values.Select(v => $" {v.Name}={v.Value}"))}");
}
