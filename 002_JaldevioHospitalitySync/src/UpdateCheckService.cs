using System.Text.Json;

namespace Jaldevio.Hospitality.Sync;

/// <summary>What this till knows about the latest release.</summary>
public sealed record UpdateStatus(
    UpdateState State,
    string CurrentVersion,
    string? LatestVersion = null,
    string? DownloadUrl = null,
    string? Notes = null)
{
    /// <summary>Before the first check we know our own version and nothing else. The
    /// banner stays hidden; "you are behind" is a claim we can't make yet.</summary>
    public static UpdateStatus Unknown(string current) => new(UpdateState.Unknown, current);

    /// <summary>True when the banner should be on screen.</summary>
    public bool ShowNotice => State is UpdateState.Available or UpdateState.Required;

    /// <summary>True when the banner can offer a link. Evaluate keeps only https
    /// links, so a link that is here has already passed that rule.</summary>
    public bool CanDownload =>
        ShowNotice && !string.IsNullOrEmpty(DownloadUrl);
}

/// <summary>
/// Decides whether this till is behind. Pure, so the rules are tested directly
/// and the network half below stays thin.
/// </summary>
public static class UpdateRules
{
    /// <summary>
    /// Required if we're behind AND below its minimum; otherwise Available if
    /// we're behind; otherwise UpToDate. A missing or unpublished release and
    /// unparseable versions are Unknown - never up to date and never behind.
    /// </summary>
    public static UpdateStatus Evaluate(string currentVersion, ReleaseInfo? release)
    {
        // A null release, an unpublished one, or either version failing to parse all land here, so
        // the banner stays hidden rather than guessing.
        if (release is null || !release.Published
            || !TryParse(currentVersion, out var current)
            || !TryParse(release.Version, out var latest))
            return UpdateStatus.Unknown(currentVersion);

        // A link that is not absolute https is dropped, not rejected; the notice still shows, only
        // without a download link.
        var link = IsSafeLink(release.DownloadUrl) ? release.DownloadUrl : null;

        // Build and pre-release suffixes are already cut, so "1.4.2-beta.1" against "1.4.2" counts
        // as up to date.
        if (current >= latest)
            return new UpdateStatus(UpdateState.UpToDate, currentVersion, release.Version);

        // A missing or unparseable minimum never forces an update; the release is then only
        // Available.
        var forced = TryParse(release.MinimumVersion, out var minimum) && current < minimum;
        return new UpdateStatus(forced ? UpdateState.Required : UpdateState.Available,
            currentVersion, release.Version, link, release.Notes);
    }

    /// <summary>An absolute https link and nothing else.</summary>
    public static bool IsSafeLink(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>The banner's words. Empty for every state that shows no notice.</summary>
    public static string Text(UpdateStatus s) => s.State switch
    {
        UpdateState.Required => $"This till runs Jaldevio Hospitality {s.CurrentVersion}, which is too old. Update to {s.LatestVersion} as soon as the shift is closed.",
        UpdateState.Available => $"A newer Jaldevio Hospitality ({s.LatestVersion}) is available. You have {s.CurrentVersion}. Update when it suits you, after closing the shift.",
        _ => "",
    };

    /// <summary>"1.4.2", "1.4.2+build.7", "1.4.2-beta.1". Hand-rolled because
    /// Version.TryParse rejects the suffixes. Build and pre-release are ignored -
    /// a till does not decide between two builds of the same number.</summary>
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0);
        var t = (text ?? "").Trim();
        // Whichever of '+' or '-' comes first ends the number: "1.4.2+build.7" and "1.4.2-beta.1"
        // both become "1.4.2".
        var cut = t.IndexOfAny(new[] { '+', '-' });
        if (cut >= 0) t = t[..cut];
        // Rejects signs, spaces inside and letters that Version.TryParse might otherwise accept or
        // misread.
        if (t.Length == 0 || !t.All(c => char.IsAsciiDigit(c) || c == '.')) return false;
        if (!Version.TryParse(t, out var v)) return false;
        version = new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        return true;
    }
}

/// <summary>
/// Asks the server after a sync round, no more often than every six hours.
///
/// Piggybacks on sync rather than owning a timer. Throttled here, because a
/// sync round finishes many times a shift.
/// </summary>
public sealed class UpdateCheckService
{
    /// <summary>How long to wait before asking again.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(6);

    /// <summary>After a failure, ask again sooner. A long dead zone must not cost the
    /// shop six hours of announcements.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Zero-wait gate: a second caller returns the cached answer at once instead of queuing behind
    /// the first.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly IDeviceTokenProvider _tokens;
    private readonly IBooksApi _api;
    private readonly ITillSyncService _sync;
    private readonly IAppVersion _version;
    private readonly TimeProvider _clock;
    /// <summary>
    /// MinValue makes the very first check always due.
    /// </summary>
    private DateTimeOffset _nextCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// Volatile only makes the flag visible across threads; two truly simultaneous Start calls can
    /// still both pass the check.
    /// </summary>
    private volatile bool _started;

    public UpdateCheckService(IDeviceTokenProvider tokens, IBooksApi api, ITillSyncService sync,
        IAppVersion version, TimeProvider clock)
    {
        _tokens = tokens; _api = api; _sync = sync; _version = version; _clock = clock;
        Latest = UpdateStatus.Unknown(_version.Current);
    }

    /// <summary>The last answer, or Unknown before we've had one.</summary>
    public UpdateStatus Latest { get; private set; }

    /// <summary>Raised when <see cref="Latest"/> changes. Subscribers marshal to their own thread.</summary>
    public event Action<UpdateStatus>? Changed;

    /// <summary>Hook up once. After that it asks after every sync round that ended
    /// Ok or with a local Problem; the clock in CheckAsync decides whether it is due.</summary>
    public void Start()
    {
        // A second call must not subscribe twice.
        if (_started) return;             // a second call must not subscribe twice
        _started = true;
        _sync.Changed += outcome =>
        {
            // Offline, Rejected and Never rounds do not trigger a check; the server was not usable
            // or not yet tried.
            if (outcome.State is SyncHealth.Ok or SyncHealth.Problem)
                _ = CheckAsync(default);
        };

        // Don't wait for the next round when the last one already qualifies.
        if (_sync.Latest.State is SyncHealth.Ok or SyncHealth.Problem)
            _ = CheckAsync(default);
    }

    /// <summary>One check. Returns the last answer if one is already in flight or
    /// if it isn't due. Server and network failures are swallowed and asked again
    /// sooner.</summary>
    public async Task<UpdateStatus> CheckAsync(CancellationToken ct, bool force = false)
    {
        // Timeout zero means it never waits; cancellation can still throw here before the try.
        if (!await _one.WaitAsync(0, ct)) return Latest;
        try
        {
            // force skips only the clock, not the in-flight gate.
            if (!force && _clock.GetUtcNow() < _nextCheck) return Latest;

            try
            {
                var lease = await _tokens.GetAsync(ct);
                var release = await _api.GetReleaseAsync(lease.BaseUrl, lease.Token, ct);
                Set(UpdateRules.Evaluate(_version.Current, release));
                // The six-hour wait starts after a successful answer, measured from when it
                // arrived.
                _nextCheck = _clock.GetUtcNow() + Every;
            }
            catch (Exception ex) when (ex is BooksApiException or BooksUnreachableException
                or InvalidOperationException or JsonException or HttpRequestException)
            {
                // Not an error, not an alarm; show nothing and ask again sooner.
                _nextCheck = _clock.GetUtcNow() + RetryAfterFailure;
            }
            // On failure this is the previous answer, unchanged and with no Changed event.
            return Latest;
        }
        finally { _one.Release(); }
    }

    private void Set(UpdateStatus status)
    {
        // Record equality compares every field, so an identical answer raises nothing.
        var changed = status != Latest;
        Latest = status;
        if (changed) Changed?.Invoke(status);
    }
}
