using System.Text.Json.Nodes;

namespace LanlaRo;

/// <summary>
/// Picks out the shell's own messages ({"__dorsalor":"openSettings"} and
/// {"__dorsalor":"clearCredentials"}); everything else is None and goes on to NativeHost.
/// </summary>
public static class WebMessageRouter
{
    public static InternalCommand Parse(string json)
    {
        try
        {
            return (JsonNode.Parse(json) as JsonObject)?["__dorsalor"]?.GetValue<string>() switch
            {
                "openSettings" => InternalCommand.OpenSettings,
                "clearCredentials" => InternalCommand.ClearCredentials,
                _ => InternalCommand.None,
            };
        }
        catch { return InternalCommand.None; }
    }
}
