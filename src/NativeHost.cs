/*
 * Turns one JSON request string from the web page into a one-line JSON reply, dispatching on its
 * "cmd" field to printer, drawer, card-terminal and settings operations. Printer work (print,
 * openDrawer, status) is serialized through one semaphore, while card payments use a second one
 * that refuses instead of queueing. The running payment is kept in a field so that a later
 * cancelCard request can abort it. Settings are read through the injected getter on each use, so
 * saved changes apply to the next request. Any exception, including malformed JSON, becomes an
 * error reply that carries the request id if it was already read.
 */
namespace LanlaRo;

using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using LanlaRo.Hardware;
using LanlaRo.Hardware.Zvt;

/// <summary>
/// Handles one request from the web frontend (iframe) to the native
/// shell and validates the command shape.
/// </summary>
public sealed class NativeHost(
    Func<AppSettings> getSettings,
    Action<AppSettings> saveSettings,
    Func<PrinterSpec, IPrinterTarget?> targetFactory,
    Func<string, IPaymentTarget>? paymentFactory = null)
{
    private readonly Func<AppSettings> getSettings = getSettings;
    private readonly Action<AppSettings> saveSettings = saveSettings;
    private readonly Func<PrinterSpec, IPrinterTarget?> targetFactory = targetFactory;
    /// <summary>
    /// Without an injected factory, payments are created through PaymentTargetFactory.Create with
    /// fixed arguments.
    /// </summary>
    private readonly Func<string, IPaymentTarget> paymentFactory = paymentFactory
        ?? (transport => PaymentTargetFactory.Create(transport, 180000, null));
    /// <summary>
    /// Gate for the printer connection: print, openDrawer and status wait their turn, so byte
    /// streams from two requests on this host are never interleaved.
    /// </summary>
    private readonly SemaphoreSlim _hardware = new(1, 1);
    /// <summary>
    /// Payment gate. payCard takes it with a zero timeout, so a second payment is refused
    /// immediately instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _payment = new(1, 1);
    /// <summary>
    /// Set only while PayAsync runs. cancelCard reads it without taking the payment gate, so a
    /// cancel can reach a payment that holds that gate.
    /// </summary>
    private IPaymentTarget? _activePayment;

    /// <summary>
    /// Re-parses the printer setting on every call, so a changed printer is used at once. A null
    /// result from the factory becomes an error in print and openDrawer and "unreachable" in
    /// status.
    /// </summary>
    private IPrinterTarget? Target()
        => targetFactory(PrinterSpec.Parse(getSettings().Printer));

    private IPaymentTarget CreatePayment(string transport)
        => paymentFactory(transport);

    /// <summary>Returns the single-line JSON reply.</summary>
    public async Task<string> HandleAsync(string messageJson)
    {
        // Declared outside the try so the catch can echo the id. If parsing fails before it is
        // read, the error reply carries id 0.
        int id = 0;
        try
        {
            JsonObject obj = JsonNode.Parse(messageJson)!.AsObject();
            // A missing or null id becomes 0.
            id = (int?)obj["id"] ?? 0;
            // A missing cmd becomes the empty string and ends in the default branch.
            switch ((string?)obj["cmd"] ?? "")
            {
                case "print":
                {
                    // Decoded before the gate is taken, so missing or invalid Base64 fails without
                    // waiting for the printer.
                    byte[] bytes = Convert.FromBase64String((string)obj["bytesB64"]!);
                    await _hardware.WaitAsync();
                    try
                    {
                        IPrinterTarget target = Target()
                            ?? throw new InvalidOperationException("kein Drucker konfiguriert");
                        await target.WriteBytesAsync(bytes);
                    }
                    finally { _hardware.Release(); }
                    return Ok(id);
                }
                case "openDrawer":
                {
                    await _hardware.WaitAsync();
                    try
                    {
                        IPrinterTarget target = Target()
                            ?? throw new InvalidOperationException("kein Drucker konfiguriert");
                        await target.WriteBytesAsync(
                            DrawerCommand.Build(getSettings().DrawerPin));
                    }
                    finally { _hardware.Release(); }
                    return Ok(id);
                }
                case "status":
                {
                    await _hardware.WaitAsync();
                    try
                    {
                        IPrinterTarget? target = Target();
                        // The probe is skipped when no printer is configured. The reply always has
                        // ok true, and the printer state is carried in the "printer" field.
                        bool ok = target != null && await target.ProbeAsync();
                        return Json(new JsonObject
                        {
                            ["id"] = id, ["ok"] = true,
                            ["printer"] = ok ? "ready" : "unreachable",
                        });
                    }
                    finally { _hardware.Release(); }
                }
                case "payCard":
                {
                    // Amounts are in cents and must lie in 1..99999999; for example 1250 passes,
                    // while 0, a missing field or 100000000 are rejected before any terminal is
                    // contacted.
                    long amount = (long?)obj["amountCents"] ?? 0;
                    string transport = (string?)obj["transport"] ?? "";
                    if (amount is <= 0 or > 99999999)
                        return Err(id, "invalid amountCents");
                    if (!PaymentTargetFactory.IsValidTransport(transport))
                        return Err(id, "invalid transport");
                    // Only one card transaction at a time.
                    if (!await _payment.WaitAsync(0))
                        return Err(id, "payment already in progress");
                    try
                    {
                        using IPaymentTarget payment = CreatePayment(transport);
                        _activePayment = payment;
                        PaymentResult result = await payment.PayAsync(amount, null);
                        // ok is true only for the status "success". A declined or aborted payment
                        // still produces a normal reply, with ok false and no "error" field.
                        return Json(new JsonObject
                        {
                            ["id"] = id,
                            ["ok"] = result.Status == "success",
                            ["status"] = result.Status,
                            ["amountCents"] = result.AmountCents,
                            ["receipt"] = ReceiptJson(result.Receipt),
                            ["raw"] = result.Raw,
                            ["logPath"] = ZvtFileTrace.DefaultPath,
                        });
                    }
                    finally
                    {
                        // Cleared before the gate is released, so a cancel arriving after this
                        // payment finds nothing to abort. The next payment then sets its own
                        // target.
                        _activePayment = null;
                        _payment.Release();
                    }
                }
                case "cancelCard":
                {
                    // Copied to a local because payCard may clear the field concurrently. With no
                    // running payment the reply is still ok.
                    IPaymentTarget? payment = _activePayment;
                    if (payment != null)
                        await payment.AbortAsync();
                    return Ok(id);
                }
                case "paymentStatus":
                {
                    string transport = (string?)obj["transport"] ?? "";
                    if (!PaymentTargetFactory.IsValidTransport(transport))
                        return Err(id, "invalid transport");
                    // Creates a new terminal connection for each check, outside both gates, so a
                    // probe may overlap a running payment; the connection is disposed after the check.
                    using IPaymentTarget target = CreatePayment(transport);
                    bool ok = await target.ProbeAsync();
                    return Json(new JsonObject
                    {
                        ["id"] = id, ["ok"] = true, ["terminal"] = ok ? "ready" : "unreachable",
                    });
                }
                case "getSettings":
                {
                    AppSettings s = getSettings();
                    return Json(new JsonObject
                    {
                        ["id"] = id, ["ok"] = true,
                        ["printer"] = s.Printer, ["drawerPin"] = s.DrawerPin,
                        ["serverUrl"] = s.ServerUrl,
                    });
                }
                // Printer becomes null when absent. Any drawerPin other than 5 is stored as 2, so
                // 3 or a missing value gives 2. A missing serverUrl falls back to the fixed
                // default address.
                case "saveSettings":
                {
                    // Starts from the stored settings, so what the page does not send (the update
                    // channel) is kept.
                    saveSettings(getSettings() with
                    {
                        Printer = (string?)obj["printer"],
                        DrawerPin = (int?)obj["drawerPin"] == 5 ? 5 : 2,
                        ServerUrl = (string?)obj["serverUrl"] ?? "https://app.kasse.example",
                    });
                    return Ok(id);
                }
                default:
                    // Echoes the unknown command name; an absent cmd leaves the name empty.
                    return Err(id, "unbekanntes Kommando: " + (string?)obj["cmd"]);
            }
        }
        catch (Exception e)
        {
            // Covers parse, Base64, printer and terminal exceptions. The finally blocks have
            // already released any semaphore held.
            return Err(id, e.Message);
        }
    }

    /// <summary>Receipt fields of a card payment as JSON.</summary>
    private static JsonNode? ReceiptJson(PaymentReceipt? r)
    {
        // A null receipt becomes JSON null. Every other field appears only when non-null, so the
        // page must treat absent keys as unknown.
        if (r == null) return null;
        var obj = new JsonObject();
        if (r.CardBrand != null) obj["cardBrand"] = r.CardBrand;
        if (r.Pan != null) obj["pan"] = r.Pan;
        if (r.TraceNumber != null) obj["traceNumber"] = r.TraceNumber;
        if (r.TerminalId != null) obj["terminalId"] = r.TerminalId;
        if (r.AuthCode != null) obj["authCode"] = r.AuthCode;
        if (r.Aid != null) obj["aid"] = r.Aid;
        if (r.ReceiptText != null) obj["receiptText"] = r.ReceiptText;
        if (r.AmountCents != null) obj["amountCents"] = r.AmountCents;
        return obj;
    }

    /// <summary>
    /// ToJsonString with default options writes no indentation, which keeps each reply on one line.
    /// </summary>
    private static string Ok(int id) => Json(new JsonObject { ["id"] = id, ["ok"] = true });

    private static string Err(int id, string error)
        => Json(new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = error });

    private static string Json(JsonObject o) => o.ToJsonString();
}
