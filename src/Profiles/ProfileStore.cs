/*
 * Reads and writes the profile configuration as indented camelCase JSON at one path, treating a
 * missing, unreadable or invalid file as an empty configuration. Each operation loads the file
 * again, changes that copy and saves it whole. Load adds a main profile when the list is empty,
 * which Resolve relies on for its last fallback.
 */
using System.Text.Json;

namespace LanlaRo.Profiles;

public sealed class ProfileStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private string _path;
    public ProfileStore(string path) => _path = path;
    public static string DefaultPath => SettingsStore.DefaultPath;

    public ProfileConfig Load()
    {
        ProfileConfig cfg;
        try
        {
            cfg = File.Exists(_path)
                ? (JsonSerializer.Deserialize<ProfileConfig>(File.ReadAllText(_path), Json) ?? new ProfileConfig())
                : new ProfileConfig();
        }
        catch
        {
            cfg = new ProfileConfig();
        }

        // With no profiles, a main profile is built from defaults and takes the old top-level
        // ServerUrl when it is set. This result is written only by a later save.
        if (cfg.Profiles.Count > 0)
            return cfg;

        // Legacy-Migration: Datei fehlt oder enthaelt noch keine Profile.
        return cfg with
        {
            DefaultProfileId = ProfileDefaults.MainProfileId,
            Profiles = new List<KasseProfile>
            {
                new KasseProfile
                {
                    Id = ProfileDefaults.MainProfileId,
                    Name = ProfileDefaults.MainProfileName,
                    Color = ProfileDefaults.MainColor,
                    ServerUrl = string.IsNullOrWhiteSpace(cfg.ServerUrl) ? "https://app.dorsalor.de" : cfg.ServerUrl,
                    WebViewProfile = ProfileDefaults.MainProfileId,
                }
            }
        };
    }

    public void Save(ProfileConfig cfg)
    {
        // Creates the folder first, so the first save into a new location works.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(cfg, Json));
    }

    public KasseProfile Resolve(string requestedId)
    {
        var cfg = Load();
        // Tries the requested id, then the default id, then the first profile.
        return cfg.Profiles.FirstOrDefault(p => p.Id == requestedId)
            ?? cfg.Profiles.FirstOrDefault(p => p.Id == cfg.DefaultProfileId)
            ?? cfg.Profiles[0];
    }

    public KasseProfile Add(string name, string color, string serverUrl)
    {
        var cfg = Load();
        var id = KasseProfile.SanitizeWebViewProfile(name);
        var baseId = id;
        int n = 2;
        // Example: adding "Bar" three times gives the ids "bar", "bar-2" and "bar-3".
        while (cfg.Profiles.Any(p => p.Id == id)) { id = $"{baseId}-{n}"; n++; }
        var profile = new KasseProfile
        {
            Id = id,
            Name = name,
            Color = color,
            ServerUrl = string.IsNullOrWhiteSpace(serverUrl) ? "https://app.dorsalor.de" : serverUrl,
            WebViewProfile = id,
        };
        cfg.Profiles.Add(profile);
        Save(cfg);
        return profile;
    }

    public void Rename(string id, string newName, string color, string serverUrl)
    {
        var cfg = Load();
        var i = cfg.Profiles.FindIndex(p => p.Id == id);
        // An unknown id is ignored without saving.
        if (i < 0) return;
        // The with-copy keeps Id and WebViewProfile, so renaming changes neither the id nor the
        // WebView profile name.
        cfg.Profiles[i] = cfg.Profiles[i] with
        {
            Name = newName,
            Color = color,
            ServerUrl = string.IsNullOrWhiteSpace(serverUrl) ? "https://app.dorsalor.de" : serverUrl,
        };
        Save(cfg);
    }

    public void Remove(string id)
    {
        var cfg = Load();
        // The default profile can't be removed. An unknown id removes nothing but still saves.
        if (id == cfg.DefaultProfileId)
            throw new InvalidOperationException("Das Standardprofil kann nicht entfernt werden.");
        cfg.Profiles.RemoveAll(p => p.Id == id);
        Save(cfg);
    }

    // Gemeinsame Felder der ProfileConfig als AppSettings
    public AppSettings DeviceSettings()
    {
        // Copies only the shared device fields; ServerUrl is not included.
        var cfg = Load();
        return new AppSettings
        {
            Printer = cfg.Printer,
            DrawerPin = cfg.DrawerPin,
            UpdateChannel = cfg.UpdateChannel,
        };
    }

    public void SaveDeviceSettings(AppSettings s)
    {
        var cfg = Load();
        // Replaces only the three device fields, keeping the profiles and default id from the file
        // just loaded.
        Save(cfg with
        {
            Printer = s.Printer,
            DrawerPin = s.DrawerPin,
            UpdateChannel = s.UpdateChannel,
        });
    }
}
