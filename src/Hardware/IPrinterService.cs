/*
 * Declares printer kinds, provisioning outcome values and a service contract for listing USB
 * printers, checking and adding drivers, and looking up, creating or re-porting named printers.
 */
using LanlaRo.Hardware.Zvt;

namespace LanlaRo.Hardware;

public enum PrinterKind { Net, Winspool }

public enum ProvisionOutcome { Created, AlreadyOk, PortCorrected, NoPrinterFound, Ambiguous, NeedsElevation, Failed }

public interface IPrinterService
{
    IReadOnlyList<UsbPrinterDevice> EnumerateUsbPrinters();
    bool DriverExists(string driverName);
    void AddDriver(string driverName);
    /// <summary>
    /// The return is nullable, so callers must handle a null PrinterInfo.
    /// </summary>
    PrinterInfo? GetPrinter(string name);
    void AddPrinter(string name, string driverName, string portName);
    void SetPrinterPort(string name, string portName);
}
