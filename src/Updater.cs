using LanlaRo.Profiles;

namespace LanlaRo;

/// <summary>
/// Velopack-Updates. Ohne Velopack-Installation (z. B. aus dem Build gestartet) gibt es keine
/// Updates und die Assembly-Version gilt.
/// </summary>
public static class Updater
{
    private const string FeedUrl = "https://updates.dorsalor.de/kasse";

    private static UpdateManager Manager()
    {
        string channel = new ProfileStore(ProfileStore.DefaultPath).DeviceSettings().UpdateChannel;
        return new UpdateManager(FeedUrl, new UpdateOptions
        {
            ExplicitChannel = string.IsNullOrEmpty(channel) ? "stable" : channel,
        });
    }

    public static string CurrentVersion()
    {
        try
        {
            UpdateManager mgr = Manager();
            if (mgr.IsInstalled && mgr.CurrentVersion != null) return mgr.CurrentVersion.ToString();
        }
        catch { }
        return typeof(Updater).Assembly.GetName().Version!.ToString();
    }

    /// <summary>Null when not installed, when there is no update and on any failure.</summary>
    public static async Task<UpdateInfo?> CheckAndDownloadAsync()
    {
        try
        {
            UpdateManager mgr = Manager();
            if (!mgr.IsInstalled) return null;
            UpdateInfo? info = await mgr.CheckForUpdatesAsync();
            if (info == null) return null;
            await mgr.DownloadUpdatesAsync(info);
            return info;
        }
        catch { return null; }
    }

    public static void ApplyAndRestart(UpdateInfo info) => Manager().ApplyUpdatesAndRestart(info);

    /// <summary>Applies the update once this program has exited, without restarting it.</summary>
    public static void ApplyOnExit(UpdateInfo info) => Manager().WaitExitThenApplyUpdates(info, true, false);
}
