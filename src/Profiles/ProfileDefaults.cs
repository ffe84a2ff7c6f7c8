/*
 * Constant server address plus the main profile's id, display name and hex color; as const fields,
 * they are compiled into each using assembly.
 */
namespace LanlaRo.Profiles;

// Hardcoded defaults + main profile identity.
public static class ProfileDefaults
{
    public const string ServerUrl = "https://app.cashdesk.example";
    public const string MainProfileId = "main";
    public const string MainProfileName = "Hauptkasse";
    public const string MainColor = "#6D5BFF";
}
