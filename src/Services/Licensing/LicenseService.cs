/*
 * Keeps no state of its own: each call reads license.json whole through Load and writes it back
 * through Save. EnsureLocalTrialInitializedAsync stamps the trial once, then revalidates any saved
 * key with the server's validate action. ApplyLicenseKeyAsync sends a new key to the activate
 * action and saves it only when the server accepts it. Network failures, timeouts and replies that
 * are not JSON give the stored state marked transient instead of an exception. ToState derives the
 * public status from the stored record and the running app's version.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Transcribe2Text.Services.Licensing;

/// <summary>
/// Keeps the licence and trial in license.json in the app's data folder. The trial starts on the
/// first EnsureLocalTrialInitializedAsync and keeps that start; keys are checked by the licence
/// server that TRANSCRIBE2TEXT_LICENSE_SERVER_URL names.
/// </summary>
public sealed class LicenseService : ILicenseService, IUserFacingLicenseOperationMessage
{
    private const string DefaultServerUrl = "https://www.vendor.example/api/license";
    private static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);

    private sealed record StoredLicense(DateTimeOffset? TrialStartedAt, DateTimeOffset? TrialEndsAt, string? LicenseKey, string? LicensedVersion);

    private sealed record ServerAnswer(bool Valid, string? Message, string? LicensedVersion);

    private static string StorePath => Path.Combine(FileSystem.AppDataDirectory, Constants.DataFolder, "license.json");

    private static string ServerUrl => Environment.GetEnvironmentVariable("TRANSCRIBE2TEXT_LICENSE_SERVER_URL") ?? DefaultServerUrl;

    public Task<LicenseLocalState> GetLocalStateAsync() => Task.FromResult(ToState(Load(), isTransient: false));

    public async Task<LicenseLocalState> EnsureLocalTrialInitializedAsync()
    {
        var stored = Load();
        // Only the first call sets the start. A stored start is kept even when its trial has
        // expired, so a trial begun at 10:00 UTC on day 0 always ends at 10:00 on day 14.
        if (stored.TrialStartedAt is null)
        {
            var now = DateTimeOffset.UtcNow;
            stored = stored with { TrialStartedAt = now, TrialEndsAt = now + TrialLength };
            Save(stored);
        }

        if (stored.LicenseKey is null)
            return ToState(stored, isTransient: false);

        try
        {
            var answer = await AskServerAsync("validate", stored.LicenseKey);
            // A key the server now rejects stays stored but loses its LicensedVersion, so ToState
            // reports it unlicensed and the next call asks the server again.
            stored = stored with { LicensedVersion = answer.Valid ? answer.LicensedVersion : null };
            Save(stored);
            return ToState(stored, isTransient: false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // The server could not be reached or gave no answer: the local state stands until the next sync.
            return ToState(stored, isTransient: true);
        }
    }

    /// <summary>
    /// When TrialEndsAt is null the lifted comparison is false, so a state with neither a trial nor
    /// a licence for this version has no access.
    /// </summary>
    public bool HasValidAccess(LicenseLocalState state)
        => state.IsAuthorizedForCurrentVersion || state.TrialEndsAt > DateTimeOffset.UtcNow;

    public async Task<LicenseOperationResult> ApplyLicenseKeyAsync(string licenseKey)
    {
        var stored = Load();
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new LicenseOperationResult(false, "Enter a license key.", ToState(stored, false));

        try
        {
            var answer = await AskServerAsync("activate", licenseKey.Trim());
            // A rejected key is not saved, and the stored record, including any earlier key, stays
            // as it was.
            if (!answer.Valid)
                return new LicenseOperationResult(false, answer.Message ?? "The license key was not accepted.", ToState(stored, false));

            stored = stored with { LicenseKey = licenseKey.Trim(), LicensedVersion = answer.LicensedVersion };
            Save(stored);
            return new LicenseOperationResult(true, answer.Message ?? "License activated.", ToState(stored, false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new LicenseOperationResult(false, "The license server could not be reached. Check your connection and try again.", ToState(stored, true));
        }
    }

    public Task ClearLicenseAsync()
    {
        // Trial dates are kept, so clearing a key never restarts the trial.
        Save(Load() with { LicenseKey = null, LicensedVersion = null });
        return Task.CompletedTask;
    }

    public string BuildUserFacingFailureMessage(string message)
        => $"{message} Se o problema continuar, contate o suporte.";

    private static async Task<ServerAnswer> AskServerAsync(string action, string licenseKey)
    {
        // A timeout here surfaces as TaskCanceledException, which both callers catch.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var response = await http.PostAsJsonAsync($"{ServerUrl.TrimEnd('/')}/{action}", new { licenseKey, version = AppInfo.Current.VersionString });
        // The body is parsed before the status is checked. An error reply with a JSON body gives
        // an invalid answer carrying its message. A body that is not JSON throws JsonException.
        var answer = await response.Content.ReadFromJsonAsync<ServerAnswer>();
        return response.IsSuccessStatusCode && answer is not null ? answer : new ServerAnswer(false, answer?.Message, null);
    }

    private static LicenseLocalState ToState(StoredLicense stored, bool isTransient)
    {
        // The server's LicensedVersion must equal the running app's major version as text. With
        // app 2.4.1 only "2" counts, so a key licensed for version 1 falls back to the trial or
        // trial-expired status.
        var licensed = stored.LicenseKey is not null && stored.LicensedVersion == AppInfo.Current.Version.Major.ToString();
        return new LicenseLocalState
        {
            Status = licensed ? "licensed" : stored.TrialEndsAt is null ? "none" : stored.TrialEndsAt > DateTimeOffset.UtcNow ? "trial" : "trial-expired",
            TrialEndsAt = stored.TrialEndsAt,
            LicensedVersion = stored.LicensedVersion,
            IsAuthorizedForCurrentVersion = licensed,
            IsTransient = isTransient,
        };
    }

    private static StoredLicense Load()
        => File.Exists(StorePath) ? JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(StorePath))! : new StoredLicense(null, null, null, null);

    private static void Save(StoredLicense stored)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(stored));
    }
}
