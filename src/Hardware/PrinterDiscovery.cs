/*
 * Holds the printer output types: a TCP target that sends raw bytes to a network printer and
 * checks reachability with a short connect, and a resolver that picks one USB port name from
 * devices already scanned. The resolver keeps USBPRINT devices that carry a USB port token,
 * prefers those named like receipt printers, and reports ambiguity when more than one distinct
 * port remains.
 */
using System.Text.RegularExpressions;

namespace LanlaRo.Hardware;

public sealed record PrinterInfo(string Name, string PortName);

// Netzwerkdrucker: Rohdaten direkt per TCP
public sealed class NetPrinterTarget : IPrinterTarget
{
    private string _host;
    private int _port;
    public NetPrinterTarget(string host, int port) { _host = host; _port = port; }

    public async Task WriteBytesAsync(byte[] data)
    {
        using var client = new System.Net.Sockets.TcpClient();
        var connect = client.ConnectAsync(_host, _port);
        // Races the connect against a 3000 ms delay; if the delay wins, the send fails with a
        // timeout instead of waiting longer.
        if (await Task.WhenAny(connect, Task.Delay(3000)) != connect)
            throw new TimeoutException("printer connect timeout");
        // Awaiting the finished connect again raises any connection error before writing.
        await connect;
        await client.GetStream().WriteAsync(data, 0, data.Length);
    }

    // Erreichbarkeit: ein kurzer TCP-Connect-Test.
    public async Task<bool> ProbeAsync()
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            var connect = client.ConnectAsync(_host, _port);
            // Same race with 2000 ms; a connect that faulted in time still returns false, because
            // the client then reports not connected.
            return await Task.WhenAny(connect, Task.Delay(2000)) == connect && client.Connected;
        }
        catch { return false; }
    }
}

public sealed record UsbPrinterDevice(string FriendlyName, string InstanceId);
public sealed record PortResolution(string? Port, bool Ambiguous, IReadOnlyList<string> Candidates);

// Ermittelt den USB-Port eines Bondruckers aus bereits gescannten Geraeten.
public static class PrinterPortResolver
{
    private static readonly Regex PortRx = new(@"USB\d{3}", RegexOptions.Compiled);
    private static readonly Regex ReceiptRx = new(@"EPSON|TM-?T|Star|TSP|POS-?\d|thermal|receipt|Bon",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static PortResolution Resolve(IReadOnlyList<UsbPrinterDevice> devices)
    {
        // Only instance IDs starting with USBPRINT\ and containing a token such as USB001 count.
        var candidates = devices.Where(d =>
            d.InstanceId.StartsWith(@"USBPRINT\", StringComparison.OrdinalIgnoreCase) && PortRx.IsMatch(d.InstanceId)).ToList();
        // Port null with Ambiguous false means none found, as opposed to several found.
        if (candidates.Count == 0) return new PortResolution(null, false, Array.Empty<string>());
        var receipt = candidates.Where(d => ReceiptRx.IsMatch(d.FriendlyName)).ToList();
        // Example: "EPSON TM-T20" on USB001 and "Generic Printer" on USB002 leaves only USB001. If
        // no name matches, all candidates are kept.
        var set = receipt.Count > 0 ? receipt : candidates;
        // Distinct merges devices sharing one port, so Port is set only when exactly one port name
        // remains.
        var unique = set.Select(d => PortRx.Match(d.InstanceId).Value).Distinct().ToList();
        return unique.Count == 1
            ? new PortResolution(unique[0], false, unique)
            : new PortResolution(null, true, unique);
    }
}
