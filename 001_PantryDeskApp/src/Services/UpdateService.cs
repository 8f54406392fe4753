using System;
using System.Threading;
using System.Threading.Tasks;
using PantryDeskCore.Configuration;
using Velopack;
using Velopack.Locators;

namespace PantryDeskApp.Services;

/// <summary>
/// Velopack updates for the packaged desktop install. The release feed (a URL or folder) comes from
/// the environment variable <see cref="FeedEnvironmentVariable"/>; the feed's "stable" or "dev"
/// channel is used, following the machine's pre-release setting. A run that is not a Velopack
/// install, or has no feed, never finds an update.
/// </summary>
public sealed class UpdateService
{
    public const string FeedEnvironmentVariable = "PANTRYDESK_UPDATE_FEED";
    public const string StableChannel = "stable";
    public const string DevChannel = "dev";

    private readonly string? _feedUrl;
    private UpdateManager? _manager;

    public UpdateService()
    {
        var feed = Environment.GetEnvironmentVariable(FeedEnvironmentVariable);
        _feedUrl = string.IsNullOrWhiteSpace(feed) ? null : feed.Trim();
        ReconfigureChannel(MachineLocalState.Load().DevChannelUpdatesEnabled);
    }

    /// <summary>
    /// True when this process runs from a Velopack install (false for a plain build output).
    /// </summary>
    public bool IsPackagedInstall =>
        VelopackLocator.IsCurrentSet && VelopackLocator.Current.CurrentlyInstalledVersion is not null;

    /// <summary>The installed version, or null when this is not a packaged install.</summary>
    public string? CurrentVersion =>
        IsPackagedInstall ? VelopackLocator.Current.CurrentlyInstalledVersion?.ToString() : null;

    /// <summary>
    /// Points later update checks at the dev channel (true) or the stable channel (false).
    /// </summary>
    public void ReconfigureChannel(bool devChannel)
    {
        if (_feedUrl is null)
        {
            _manager = null;
            return;
        }

        _manager = new UpdateManager(
            _feedUrl,
            new UpdateOptions { ExplicitChannel = devChannel ? DevChannel : StableChannel });
    }

    /// <summary>
    /// The newest release on the channel, or null when there is none, this is not a packaged
    /// install, or no feed is configured.
    /// </summary>
    public Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        if (!IsPackagedInstall || _manager is null)
        {
            return Task.FromResult<UpdateInfo?>(null);
        }

        return _manager.CheckForUpdatesAsync();
    }

    public Task DownloadUpdatesAsync(
        UpdateInfo update,
        Action<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return RequireManager().DownloadUpdatesAsync(update, progress, cancellationToken);
    }

    /// <summary>
    /// Exits, applies the downloaded release and starts the new version.
    /// </summary>
    public void ApplyUpdatesAndRestart(UpdateInfo update)
    {
        RequireManager().ApplyUpdatesAndRestart(update.TargetFullRelease);
    }

    private UpdateManager RequireManager() =>
        _manager ?? throw new InvalidOperationException(
            "Updates are not available: set " + FeedEnvironmentVariable + " to the release feed.");
}
