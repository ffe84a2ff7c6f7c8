using System.Text.RegularExpressions;

namespace LanlaRo.Hardware.Zvt;

// Creates an IPaymentTarget from a transport spec string; the spec is
// validated against the allowed tcp/serial forms first.
public static class PaymentTargetFactory
{
    /// <summary>
    /// Accepts "zvt:tcp:host:port" with a 1–5 digit port, or "zvt:serial:name" with an optional
    /// numeric suffix; ECMAScript mode makes \w and \d ASCII-only.
    /// </summary>
    private static readonly Regex TransportRegex =
        new(@"^zvt:(tcp:[\w.-]+:\d{1,5}|serial:[\w.]+(:\d+)?)$", RegexOptions.ECMAScript);

    public static bool IsValidTransport(string spec) => TransportRegex.IsMatch(spec);

    public static IPaymentTarget Create(string spec, int timeoutMs = 180_000, IZvtTrace? trace = null)
    {
        // Validating here means every target built by this factory carries a spec that matched the
        // pattern.
        if (!IsValidTransport(spec))
        {
            throw new ArgumentException("invalid payment target: " + spec);
        }
        // With no trace given, a file trace is used, so callers never pass null onward.
        return new AgentPaymentTarget(spec, timeoutMs, trace ?? new ZvtFileTrace());
    }
}
