/*
 * Carries out printer queries and changes by running PowerShell printer cmdlets, each in its own
 * powershell.exe process. Read-only checks call Run directly and read the printed output, so a
 * failing query counts as an absent driver, printer or port. Changing commands go through Must,
 * which turns a nonzero exit code into an exception and classifies access-denied messages as
 * UnauthorizedAccessException.
 */
using System.Text;
using System.Text.Json;

namespace LanlaRo.Hardware;

/// <summary>
/// Der reale <see cref="IPrinterService"/> über die PowerShell-Druckerbefehle.
/// Fehlende Rechte kommen als <see cref="UnauthorizedAccessException"/> zurück, damit der Provisioner
/// <see cref="ProvisionOutcome.NeedsElevation"/> melden kann.
/// </summary>
public sealed class WindowsPrinterService : IPrinterService
{
    public IReadOnlyList<UsbPrinterDevice> EnumerateUsbPrinters()
    {
        var json = Run("Get-PnpDevice -PresentOnly | Where-Object { $_.InstanceId -like 'USBPRINT\\*' } | Select-Object FriendlyName, InstanceId | ConvertTo-Json -Compress").stdout.Trim();
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<UsbPrinterDevice>();
        // ein einzelnes Gerät kommt als {...} statt als Liste
        using var doc = JsonDocument.Parse(json[0] == '[' ? json : "[" + json + "]");
        var list = new List<UsbPrinterDevice>();
        foreach (var el in doc.RootElement.EnumerateArray())
            list.Add(new UsbPrinterDevice(el.GetProperty("FriendlyName").GetString() ?? "", el.GetProperty("InstanceId").GetString() ?? ""));
        return list;
    }

    public bool DriverExists(string driverName)
        => Run($"if (Get-PrinterDriver -Name '{Esc(driverName)}' -ErrorAction SilentlyContinue) {{ 'y' }} else {{ 'n' }}").stdout.Trim() == "y";

    public void AddDriver(string driverName) => Must($"Add-PrinterDriver -Name '{Esc(driverName)}'");

    public PrinterInfo? GetPrinter(string name)
    {
        // A printer that does not exist, or whose PortName comes back empty, is reported as null.
        var port = Run($"(Get-Printer -Name '{Esc(name)}' -ErrorAction SilentlyContinue).PortName").stdout.Trim();
        return string.IsNullOrEmpty(port) ? null : new PrinterInfo(name, port);
    }

    public void AddPrinter(string name, string driverName, string portName)
    {
        // The port is created first only when Get-PrinterPort does not find it, so an existing
        // port is reused.
        if (Run($"if (Get-PrinterPort -Name '{Esc(portName)}' -ErrorAction SilentlyContinue) {{ 'y' }} else {{ 'n' }}").stdout.Trim() != "y")
            Must($"Add-PrinterPort -Name '{Esc(portName)}'");
        Must($"Add-Printer -Name '{Esc(name)}' -DriverName '{Esc(driverName)}' -PortName '{Esc(portName)}'");
    }

    public void SetPrinterPort(string name, string portName)
        => Must($"Set-Printer -Name '{Esc(name)}' -PortName '{Esc(portName)}'");

    /// <summary>
    /// Doubles single quotes so the value stays inside a single-quoted PowerShell literal, e.g.
    /// Bon's becomes Bon''s.
    /// </summary>
    private static string Esc(string s) => s.Replace("'", "''");

    private void Must(string script)
    {
        var (code, _, stderr) = Run(script);
        if (code == 0) return;
        // The message checks cover English and German wording; any other failure becomes
        // InvalidOperationException, which the provisioner reports as Failed.
        if (stderr.Contains("denied", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("verweigert", StringComparison.OrdinalIgnoreCase) ||
            stderr.Contains("erforderlich", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(stderr.Trim());
        throw new InvalidOperationException(stderr.Trim());
    }

    private static (int code, string stdout, string stderr) Run(string script)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command -")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        using var p = System.Diagnostics.Process.Start(psi)!;
        // The script is fed through standard input after setting ErrorActionPreference to Stop,
        // which makes cmdlet errors terminating; closing the input ends the script read by
        // -Command -.
        p.StandardInput.Write("$ErrorActionPreference='Stop'\n" + script + "\n");
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEnd();
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, stdout, stderr);
    }
}
