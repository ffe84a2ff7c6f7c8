namespace LanlaRo.Hardware;

/// <summary>
/// Legt den Beleg-Drucker beim ersten Start / nach einer Migration selbst an.
/// Neu eingesteckt UND schon vorhanden -> nichts. Port verschoben -> nur den Port korrigieren. Mehrere
/// -> fragen (das macht der Aufrufer, dies ist nur eine Prüfung). Fehlt die Berechtigung -> <see cref="ProvisionOutcome.NeedsElevation"/>,
/// NIE still aufgeben.
/// </summary>
public sealed class PrinterProvisioner
{
    public const string PrinterName = "Dorsalor-Bon";
    public const string DriverName = "Generic / Text Only";

    private readonly IPrinterService _svc;
    public PrinterProvisioner(IPrinterService svc) => _svc = svc;

    public ProvisionResult EnsureDorsalorBon()
    {
        try
        {
            // The USB scan alone decides the port. With no device or several devices nothing is
            // installed, not even the driver.
            var need = PrinterPortResolver.Resolve(_svc.EnumerateUsbPrinters());
            // Ambiguity is checked before the missing port, so several devices are reported as
            // such and not as none found.
            if (need.Ambiguous)
                return new ProvisionResult(ProvisionOutcome.Ambiguous, null, "mehrere USB-Drucker gefunden");
            if (need.Port is null)
                return new ProvisionResult(ProvisionOutcome.NoPrinterFound, null, "kein USB-Drucker gefunden");
            var port = need.Port;

            // The driver must exist before a printer that names it can be added.
            if (!_svc.DriverExists(DriverName))
                _svc.AddDriver(DriverName);

            var current = _svc.GetPrinter(PrinterName);
            if (current is null)
            {
                _svc.AddPrinter(PrinterName, DriverName, port);
                return new ProvisionResult(ProvisionOutcome.Created, port);
            }
            // Port names are compared without case, so another spelling of the same port counts as
            // unchanged.
            if (!string.Equals(current.PortName, port, StringComparison.OrdinalIgnoreCase))
            {
                _svc.SetPrinterPort(PrinterName, port);
                return new ProvisionResult(ProvisionOutcome.PortCorrected, port);
            }
            return new ProvisionResult(ProvisionOutcome.AlreadyOk, port);
        }
        catch (UnauthorizedAccessException ex) { return new ProvisionResult(ProvisionOutcome.NeedsElevation, null, ex.Message); }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 5)
        { return new ProvisionResult(ProvisionOutcome.NeedsElevation, null, ex.Message); }
        catch (Exception ex) { return new ProvisionResult(ProvisionOutcome.Failed, null, ex.Message); }
    }
}

public sealed record ProvisionResult(ProvisionOutcome Outcome, string? Port = null, string? Message = null);
