using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LanlaRo.Hardware;
using LanlaRo.Hardware.Zvt;

namespace LanlaRo.Tests;

public class PaymentTests
{
    private const string Transport = "zvt:tcp:127.0.0.1:20007";

    /// <summary>An HTTP listener on 127.0.0.1 that answers as the test says and records the paths.</summary>
    private sealed class Agent : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Func<string, Task<(int Code, string Json)>> _answer;
        public List<string> Paths { get; } = new();
        public string Url { get; }

        public Agent(Func<string, Task<(int, string)>> answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _answer = answer;
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Serve();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    lock (Paths) Paths.Add(ctx.Request.Url!.AbsolutePath);
                    var (code, json) = await _answer(ctx.Request.Url!.AbsolutePath);
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(json);
                    try
                    {
                        ctx.Response.StatusCode = code;
                        await ctx.Response.OutputStream.WriteAsync(data, 0, data.Length);
                        ctx.Response.Close();
                    }
                    catch { /* the client gave up */ }
                });
            }
        }

        public NativeHost Host(int timeoutMs = 10_000) => new(
            () => new AppSettings(), _ => { }, PrinterTargetFactory.Create,
            transport => new AgentPaymentTarget(transport,
                new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromMilliseconds(timeoutMs) },
                new ZvtMemoryTrace(), ownsClient: true));

        public void Dispose() => _listener.Close();
    }

    private static async Task<JsonObject> Send(NativeHost host, string json)
        => JsonNode.Parse(await host.HandleAsync(json))!.AsObject();

    private static string PayCard(int id, long cents, string transport = Transport)
        => $"{{\"id\":{id},\"cmd\":\"payCard\",\"amountCents\":{cents},\"transport\":\"{transport}\"}}";

    [Fact]
    public async Task PayCardRepliesWithTheAgentsReceipt()
    {
        using var agent = new Agent(_ => Task.FromResult((200,
            "{\"status\":\"success\",\"amountCents\":1250,\"raw\":\"06 0F\",\"receipt\":{\"cardBrand\":\"girocard\"," +
            "\"pan\":\"####1234\",\"traceNumber\":\"000042\",\"terminalId\":\"29001234\",\"authCode\":\"123456\"," +
            "\"aid\":\"D2760000254741\",\"receiptText\":\"Betrag EUR 12,50\",\"amountCents\":1250}}")));

        JsonObject reply = await Send(agent.Host(), PayCard(5, 1250));

        Assert.True((bool)reply["ok"]!);
        Assert.Equal("success", (string?)reply["status"]);
        Assert.Equal("06 0F", (string?)reply["raw"]);
        Assert.Equal(ZvtFileTrace.DefaultPath, (string?)reply["logPath"]);
        Assert.Equal(
            "{\"cardBrand\":\"girocard\",\"pan\":\"####1234\",\"traceNumber\":\"000042\",\"terminalId\":\"29001234\"," +
            "\"authCode\":\"123456\",\"aid\":\"D2760000254741\",\"receiptText\":\"Betrag EUR 12,50\",\"amountCents\":1250}",
            reply["receipt"]!.ToJsonString());
        Assert.Equal(new[] { "/payment" }, agent.Paths);
    }

    [Fact]
    public async Task PayCardErrorPaths()
    {
        using (var failing = new Agent(_ => Task.FromResult((500, "{}"))))
            Assert.Equal("error", (string?)(await Send(failing.Host(), PayCard(1, 100)))["status"]);

        using (var silent = new Agent(async _ => { await Task.Delay(3000); return (200, "{}"); }))
            Assert.Equal("timeout", (string?)(await Send(silent.Host(timeoutMs: 300), PayCard(2, 100)))["status"]);

        var release = new TaskCompletionSource<bool>();
        using var slow = new Agent(async _ => { await release.Task; return (200, "{\"status\":\"success\"}"); });
        NativeHost host = slow.Host();
        Task<JsonObject> first = Send(host, PayCard(3, 100));
        Assert.Equal("payment already in progress", (string?)(await Send(host, PayCard(4, 100)))["error"]);
        release.SetResult(true);
        Assert.True((bool)(await first)["ok"]!);

        Assert.Equal("invalid amountCents", (string?)(await Send(host, PayCard(5, 0)))["error"]);
        Assert.Equal("invalid transport", (string?)(await Send(host, PayCard(6, 100, "zvt:tcp:bon")))["error"]);
    }

    [Fact]
    public async Task CancelCardAbortsAndPaymentStatusAsksTheAgent()
    {
        var aborted = new TaskCompletionSource<bool>();
        using var agent = new Agent(async path =>
        {
            switch (path)
            {
                case "/payment": await aborted.Task; return (200, "{\"status\":\"aborted\",\"amountCents\":990}");
                case "/payment/abort": aborted.TrySetResult(true); return (200, "{}");
                default: return (200, "{\"terminal\":\"ready\"}");
            }
        });
        NativeHost host = agent.Host();

        Task<JsonObject> payment = Send(host, PayCard(5, 990));
        while (!agent.Paths.Contains("/payment")) await Task.Delay(20);
        Assert.True((bool)(await Send(host, "{\"id\":6,\"cmd\":\"cancelCard\"}"))["ok"]!);
        Assert.Equal("aborted", (string?)(await payment)["status"]);

        JsonObject status = await Send(host, $"{{\"id\":7,\"cmd\":\"paymentStatus\",\"transport\":\"{Transport}\"}}");
        Assert.Equal("ready", (string?)status["terminal"]);
    }
}
