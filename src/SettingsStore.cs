namespace LanlaRo;

/// <summary>Ort der Einstellungsdatei im Dorsalor-Anwenderordner.</summary>
public static class SettingsStore
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorsalor", "settings.json");
}
