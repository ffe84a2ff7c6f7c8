/*
 * Runs card payments by posting JSON to a local HTTP agent and mapping its replies to
 * PaymentResult. PayAsync posts the amount and transport to /payment and waits, up to the client
 * timeout, for the final reply. AbortAsync and ProbeAsync use /payment/abort and /payment/status
 * on the same HttpClient. Failures become a result or a trace line instead of an exception, and a
 * timeout is kept apart from an error because the terminal may still have taken the payment.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanlaRo.Hardware.Zvt;

/// <summary>
/// ZVT-Zahlungsterminal über den lokalen Zahlungs-Agenten.
///
/// Die ZVT-Technik lebt **nicht** in diesem Programm, sondern in einem eigenen Dienst auf
/// dem Kassenrechner. Das Programm spricht den Agenten hier per HTTP auf <c>127.0.0.1</c> an.
/// </summary>
public sealed class AgentPaymentTarget : IPaymentTarget
{
    public const string DefaultBaseUrl = "http://127.0.0.1:9412";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _transport;
    private readonly IZvtTrace? _trace;
    private readonly HttpClient _http;
    /// <summary>
    /// Only a client built by the first constructor is disposed here; an injected client stays with
    /// the caller.
    /// </summary>
    private readonly bool _ownsClient;

    /// <summary>
    /// The default three-minute timeout covers the whole wait for the customer at the terminal,
    /// since PayAsync gets the final result in a single request.
    /// </summary>
    public AgentPaymentTarget(string transport, int timeoutMs = 180_000, IZvtTrace? trace = null)
        : this(transport, NewClient(timeoutMs), trace, ownsClient: true) { }

    public AgentPaymentTarget(string transport, HttpClient http, IZvtTrace? trace = null, bool ownsClient = false)
    { _transport = transport; _http = http; _trace = trace; _ownsClient = ownsClient; }

    private static HttpClient NewClient(int timeoutMs) => new()
    {
        BaseAddress = new Uri(DefaultBaseUrl),
        Timeout = TimeSpan.FromMilliseconds(timeoutMs),
        DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
    };

    public async Task<PaymentResult> PayAsync(long amountCents, Action<string>? onIntermediate = null)
    {
        onIntermediate?.Invoke("Bitte am Terminal zahlen…");

        var body = new JsonObject { ["amountCents"] = amountCents, ["transport"] = _transport };
        _trace?.Line($"--- Zahlung {amountCents} Cent ueber Agent, transport={_transport} ---");

        JsonNode? root;
        try
        {
            using var res = await _http.PostAsync("/payment", Content(body));
            var raw = await res.Content.ReadAsStringAsync();
            _trace?.Line($"HTTP {(int)res.StatusCode} {raw}");
            // A non-success HTTP status counts as a definite error, not as an unknown outcome.
            if (!res.IsSuccessStatusCode) return new PaymentResult("error", amountCents);
            root = JsonNode.Parse(raw);
        }
        catch (TaskCanceledException)
        {
            // Ergebnis unbekannt.
            _trace?.Line("Agent antwortete nicht rechtzeitig — Ergebnis unbekannt");
            return new PaymentResult("timeout", amountCents);
        }
        catch (Exception e) { _trace?.Line("Agent nicht erreichbar: " + e.Message); return new PaymentResult("error", amountCents); }

        // Missing fields fall back: no status means "error", and no amountCents means the
        // requested amount. For example, a reply {"status":"ok"} to a request for 1250 gives
        // ("ok", 1250).
        var status = (string?)root?["status"] ?? "error";
        var got = (long?)root?["amountCents"] ?? amountCents;
        return new PaymentResult(status, got, ReadReceipt(root?["receipt"]), (string?)root?["raw"]);
    }

    public async Task AbortAsync()
    {
        try
        {
            // Abort failures are only traced, never thrown, so the caller can always continue.
            using var res = await _http.PostAsync("/payment/abort", Content(new JsonObject()));
            _trace?.Line($"Abbruch angefordert — HTTP {(int)res.StatusCode}");
        }
        catch (Exception e) { _trace?.Line("Abbruch fehlgeschlagen: " + e.Message); }
    }

    public async Task<bool> ProbeAsync()
    {
        try
        {
            var body = new JsonObject { ["transport"] = _transport };
            using var res = await _http.PostAsync("/payment/status", Content(body));
            if (!res.IsSuccessStatusCode) return false;
            var root = JsonNode.Parse(await res.Content.ReadAsStringAsync());
            // Only the exact value "ready" counts as available; any other value, a non-success
            // status or an exception gives false.
            return (string?)root?["terminal"] == "ready";
        }
        catch { return false; }
    }

    private static StringContent Content(JsonNode body) => new(body.ToJsonString(Json), Encoding.UTF8, "application/json");

    private static PaymentReceipt? ReadReceipt(JsonNode? n)
    {
        if (n is null) return null;
        return new PaymentReceipt
        {
            CardBrand = (string?)n["cardBrand"],
            Pan = (string?)n["pan"],
            TraceNumber = (string?)n["traceNumber"],
            TerminalId = (string?)n["terminalId"],
            AuthCode = (string?)n["authCode"],
            Aid = (string?)n["aid"],
            ReceiptText = (string?)n["receiptText"],
            AmountCents = (long?)n["amountCents"],
        };
    }

    public void Dispose() { if (_ownsClient) _http.Dispose(); }
}
