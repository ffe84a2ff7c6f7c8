using System.Windows.Forms;
using LanlaRo.Profiles;

namespace LanlaRo.Tests;

public class ProfileTests
{
    private static string TempFile() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

    [Theory]
    [InlineData("{\"__dorsalor\":\"openSettings\"}", InternalCommand.OpenSettings)]
    [InlineData("{\"__dorsalor\":\"clearCredentials\"}", InternalCommand.ClearCredentials)]
    [InlineData("{\"id\":1,\"cmd\":\"getSettings\"}", InternalCommand.None)]
    [InlineData("{\"__dorsalor\":42}", InternalCommand.None)]
    [InlineData("\"openSettings\"", InternalCommand.None)]
    [InlineData("kein json", InternalCommand.None)]
    public void WebMessageRouterPicksOutTheShellsOwnMessages(string json, InternalCommand expected)
        => Assert.Equal(expected, WebMessageRouter.Parse(json));

    [Fact]
    public void ProfileStoreKeepsItsRules()
    {
        string path = TempFile();
        File.WriteAllText(path, "{\"printer\":\"Bon\",\"serverUrl\":\"https://alt.example\"}");
        var store = new ProfileStore(path);

        // A file without profiles becomes one default profile that takes over the old address.
        KasseProfile main = store.Resolve(null!);
        Assert.Equal(("main", "https://alt.example"), (main.Id, main.ServerUrl));

        Assert.Equal("kasse", store.Add("Kasse", "#00A0A0", "").Id);
        KasseProfile second = store.Add("Kasse", "#00A0A0", "https://zwei.example");
        Assert.Equal("kasse-2", second.Id);

        store.Rename(second.Id, "Theke", "#C4453C", "https://drei.example");
        KasseProfile renamed = store.Resolve("kasse-2");
        Assert.Equal(("kasse-2", "kasse-2", "Theke", "https://drei.example"),
            (renamed.Id, renamed.WebViewProfile, renamed.Name, renamed.ServerUrl));

        Assert.Throws<InvalidOperationException>(() => store.Remove("main"));
        store.Remove("kasse");
        Assert.Equal(new[] { "main", "kasse-2" }, store.Load().Profiles.Select(p => p.Id));
        Assert.Equal("Bon", store.DeviceSettings().Printer);

        store.SaveDeviceSettings(store.DeviceSettings() with { UpdateChannel = "beta" });
        Assert.Equal("beta", store.DeviceSettings().UpdateChannel);
    }

    [Fact]
    public void SettingsFormStoresThroughRename()
    {
        var store = new ProfileStore(TempFile());
        KasseProfile profile = store.Resolve(null!);
        var host = new NativeHost(store.DeviceSettings, store.SaveDeviceSettings, Hardware.PrinterTargetFactory.Create);
        using var main = new MainForm(profile, store, host);
        using var form = new SettingsForm(store, profile, main);
        form.Show();

        TextBox[] boxes = form.Controls.OfType<TextBox>().ToArray();
        boxes[0].Text = "Theke";
        boxes[1].Text = "http://localhost:8080/kasse";
        form.Controls.OfType<Button>().Single(b => b.Text == "Speichern").PerformClick();

        KasseProfile stored = store.Resolve(profile.Id);
        Assert.Equal(("main", "Theke", "http://localhost:8080/kasse"), (stored.Id, stored.Name, stored.ServerUrl));
    }
}
