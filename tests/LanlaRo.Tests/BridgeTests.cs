using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LanlaRo.Hardware;
using LanlaRo.Profiles;

namespace LanlaRo.Tests;

public class BridgeTests
{
    private static (NativeHost host, ProfileStore store) Wire()
    {
        // Wired as Program wires it, over a settings file of its own.
        var store = new ProfileStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));
        return (new NativeHost(store.DeviceSettings, store.SaveDeviceSettings, PrinterTargetFactory.Create), store);
    }

    private static async Task<JsonObject> Send(NativeHost host, string json)
        => JsonNode.Parse(await host.HandleAsync(json))!.AsObject();

    [Fact]
    public async Task SettingsPrintDrawerAndStatusGoThroughTheBridge()
    {
        var (host, store) = Wire();
        store.SaveDeviceSettings(new AppSettings { UpdateChannel = "beta" });
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        try
        {
            var saved = await Send(host, $"{{\"id\":1,\"cmd\":\"saveSettings\",\"printer\":\"net:127.0.0.1:{port}\",\"drawerPin\":5}}");
            Assert.True((bool)saved["ok"]!);
            var settings = await Send(host, "{\"id\":2,\"cmd\":\"getSettings\"}");
            Assert.Equal($"net:127.0.0.1:{port}", (string?)settings["printer"]);
            Assert.Equal(5, (int)settings["drawerPin"]!);
            // The page sends no update channel, so the stored one stays.
            Assert.Equal("beta", store.DeviceSettings().UpdateChannel);

            Task<byte[]> received = Receive(listener);
            Assert.True((bool)(await Send(host, "{\"id\":3,\"cmd\":\"print\",\"bytesB64\":\"SGFsbG8=\"}"))["ok"]!);
            Assert.Equal("Hallo", System.Text.Encoding.ASCII.GetString(await received));

            received = Receive(listener);
            Assert.True((bool)(await Send(host, "{\"id\":4,\"cmd\":\"openDrawer\"}"))["ok"]!);
            Assert.Equal(new byte[] { 0x1B, (byte)'p', 1, 25, 250 }, await received);

            var status = await Send(host, "{\"id\":5,\"cmd\":\"status\"}");
            Assert.Equal("ready", (string?)status["printer"]);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task UnknownCommandsAndBrokenJsonAreAnsweredWithErrors()
    {
        var (host, _) = Wire();
        var unknown = await Send(host, "{\"id\":7,\"cmd\":\"explode\"}");
        Assert.False((bool)unknown["ok"]!);
        Assert.Equal(7, (int)unknown["id"]!);
        Assert.Equal("unbekanntes Kommando: explode", (string?)unknown["error"]);

        var broken = await Send(host, "kein json");
        Assert.False((bool)broken["ok"]!);
        Assert.Equal(0, (int)broken["id"]!);
    }

    private static async Task<byte[]> Receive(TcpListener listener)
    {
        using TcpClient client = await listener.AcceptTcpClientAsync();
        using var buffer = new MemoryStream();
        await client.GetStream().CopyToAsync(buffer);
        return buffer.ToArray();
    }
}
