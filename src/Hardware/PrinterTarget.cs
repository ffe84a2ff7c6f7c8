/*
 * Turns a printer setting string into a PrinterSpec, and the spec into an IPrinterTarget that
 * sends raw bytes. PrinterSpec.Parse chooses between a network host/port and a Windows printer
 * name. PrinterTargetFactory.Create maps the spec's kind to the matching target.
 * WinspoolPrinterTarget opens the named printer through winspool.Drv on each call, wraps the bytes
 * in one RAW document with one page, and closes the handle again, so it keeps no handle between
 * calls.
 */
using System.Runtime.InteropServices;

namespace LanlaRo.Hardware;

/// <summary>
/// Welchem <see cref="IPrinterTarget"/> ein Druckerwert in den Einstellungen zugeordnet wird.
/// <c>net:HOST:PORT</c> → Netzwerk-RAW; sonst der Name eines windows-install'ierten Druckers → winspool.
/// </summary>
public record PrinterSpec(PrinterKind Kind, string Host, int Port, string PrinterName)
{
    public static PrinterSpec? Parse(string raw)
    {
        // Empty or whitespace-only input means no printer is configured, and Create maps that null
        // to no target.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (raw.StartsWith("net:", StringComparison.Ordinal))
        {
            var rest = raw[4..];
            // The last colon splits host from port, so "net:printer1:9101" gives host "printer1"
            // and port 9101. With no colon, with the colon first, or with a non-numeric tail like
            // "net:printer1:x", the whole rest stays the host and the port falls back to 9100.
            var i = rest.LastIndexOf(':');
            if (i > 0 && int.TryParse(rest[(i + 1)..], out var port))
                return new PrinterSpec(PrinterKind.Net, rest[..i], port, "");
            return new PrinterSpec(PrinterKind.Net, rest, 9100, "");
        }
        // Anything without the case-sensitive "net:" prefix is taken as the name of an installed
        // Windows printer.
        return new PrinterSpec(PrinterKind.Winspool, "", 0, raw);
    }
}

public static class PrinterTargetFactory
{
    public static IPrinterTarget? Create(PrinterSpec? spec) => spec switch
    {
        null => null,
        { Kind: PrinterKind.Net } s => new NetPrinterTarget(s.Host, s.Port),
        { Kind: PrinterKind.Winspool } s => new WinspoolPrinterTarget(s.PrinterName),
    };
}

/// <summary>
/// Schreibt RAW-Bytes über den Windows-Spooler in einen **benannten** Windows-Drucker.
/// Daran hängt auch der USB-Bondrucker: der Provisioner hat beim Start einen Windows-Drucker mit
/// <c>LanlaRo.Hardware.PrinterProvisioner.PrinterName</c> angelegt.
/// </summary>
public sealed class WinspoolPrinterTarget : IPrinterTarget
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOC_INFO_1 { public string pDocName; public string? pOutputFile; public string pDatatype; }

    [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string src, out nint h, nint pd);

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint h);

    [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartDocPrinter(nint h, int level, ref DOC_INFO_1 di);

    [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    private static extern bool EndDocPrinter(nint h);

    [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    private static extern bool StartPagePrinter(nint h);

    [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    private static extern bool EndPagePrinter(nint h);

    [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true)]
    private static extern bool WritePrinter(nint h, nint buf, int count, out int written);

    private string _printerName;
    public WinspoolPrinterTarget(string printerName) => _printerName = printerName;

    public Task WriteBytesAsync(byte[] data)
    {
        if (!OpenPrinter(_printerName, out var h, 0))
            throw new InvalidOperationException($"OpenPrinter fehlgeschlagen ({Marshal.GetLastWin32Error()})");
        try
        {
            // The RAW datatype makes the spooler hand the bytes to the device without rendering
            // them through the driver.
            var doc = new DOC_INFO_1 { pDocName = "Dorsalor Bon", pDatatype = "RAW" };
            if (!StartDocPrinter(h, 1, ref doc)) throw new InvalidOperationException("StartDocPrinter fehlgeschlagen");
            if (!StartPagePrinter(h)) throw new InvalidOperationException("StartPagePrinter fehlgeschlagen");
            // WritePrinter takes an unmanaged pointer, so the bytes are copied into a native
            // buffer that is freed even when the write throws.
            var buf = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, buf, data.Length);
                if (!WritePrinter(h, buf, data.Length, out _))
                    throw new InvalidOperationException("WritePrinter fehlgeschlagen");
            }
            finally { Marshal.FreeHGlobal(buf); }
            EndPagePrinter(h);
            EndDocPrinter(h);
        }
        finally { ClosePrinter(h); }
        return Task.CompletedTask;
    }

    public Task<bool> ProbeAsync()
    {
        // Probing only checks that the printer name can be opened; nothing is sent to the device.
        var ok = OpenPrinter(_printerName, out var h, 0);
        if (ok) ClosePrinter(h);
        return Task.FromResult(ok);
    }
}
