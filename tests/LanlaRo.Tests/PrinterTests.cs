using System.ComponentModel;
using LanlaRo.Hardware;

// The provisioner's test sets PATH and PRINT_STUB_STATE for the whole process, and setenv beside another
// thread's getenv (Xlib reading DISPLAY for the settings form's test) is not safe: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanlaRo.Tests;

public class PrinterTests
{
    private static UsbPrinterDevice Device(string name, string port) => new(name, $@"USBPRINT\{name}\7&1&0&{port}");

    [Fact]
    public void ProvisionerSetsUpTheReceiptPrinterThroughPowerShell()
    {
        // The PowerShell stand-in first on PATH, its state in a folder of this test's own.
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        string state = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(state);
        File.WriteAllText(Path.Combine(state, "devices.json"),
            @"[{""FriendlyName"":""EPSON TM-T20III"",""InstanceId"":""USBPRINT\\EPSONTM-T20III\\7&1&0&USB001""}]");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("PRINT_STUB_STATE", state);

        var service = new WindowsPrinterService();
        Assert.Equal(new ProvisionResult(ProvisionOutcome.Created, "USB001"), new PrinterProvisioner(service).EnsureDorsalorBon());
        Assert.Equal(new PrinterInfo("Dorsalor-Bon", "USB001"), service.GetPrinter("Dorsalor-Bon"));
        Assert.Equal(ProvisionOutcome.AlreadyOk, new PrinterProvisioner(service).EnsureDorsalorBon().Outcome);
    }

    private sealed class Service : IPrinterService
    {
        public List<UsbPrinterDevice> Devices { get; } = new();
        public PrinterInfo? Printer { get; set; }
        public Exception? Fault { get; set; }
        public List<string> Calls { get; } = new();

        public IReadOnlyList<UsbPrinterDevice> EnumerateUsbPrinters() => Devices;
        public bool DriverExists(string driverName) => Calls.Contains("AddDriver");
        public void AddDriver(string driverName) { Calls.Add("AddDriver"); if (Fault != null) throw Fault; }
        public PrinterInfo? GetPrinter(string name) => Printer;
        public void AddPrinter(string name, string driverName, string portName) => Calls.Add($"AddPrinter {portName}");
        public void SetPrinterPort(string name, string portName) => Calls.Add($"SetPrinterPort {portName}");
    }

    [Fact]
    public void ProvisionerRules()
    {
        var svc = new Service { Devices = { Device("EPSON TM-T20III", "USB001") } };
        Assert.Equal(ProvisionOutcome.Created, new PrinterProvisioner(svc).EnsureDorsalorBon().Outcome);
        Assert.Equal(new[] { "AddDriver", "AddPrinter USB001" }, svc.Calls);

        svc = new Service { Devices = { Device("EPSON TM-T20III", "USB001") }, Printer = new("Dorsalor-Bon", "usb001") };
        Assert.Equal(ProvisionOutcome.AlreadyOk, new PrinterProvisioner(svc).EnsureDorsalorBon().Outcome);
        Assert.DoesNotContain(svc.Calls, c => c.StartsWith("SetPrinterPort"));

        svc = new Service { Devices = { Device("EPSON TM-T20III", "USB002") }, Printer = new("Dorsalor-Bon", "USB001") };
        Assert.Equal(new ProvisionResult(ProvisionOutcome.PortCorrected, "USB002"), new PrinterProvisioner(svc).EnsureDorsalorBon());
        Assert.Contains("SetPrinterPort USB002", svc.Calls);

        svc = new Service();
        Assert.Equal(ProvisionOutcome.NoPrinterFound, new PrinterProvisioner(svc).EnsureDorsalorBon().Outcome);

        svc = new Service { Devices = { Device("EPSON TM-T20III", "USB001"), Device("Star TSP100", "USB002") } };
        Assert.Equal(ProvisionOutcome.Ambiguous, new PrinterProvisioner(svc).EnsureDorsalorBon().Outcome);
        Assert.Empty(svc.Calls);

        foreach (var (fault, outcome) in new (Exception, ProvisionOutcome)[]
        {
            (new UnauthorizedAccessException("Access is denied."), ProvisionOutcome.NeedsElevation),
            (new Win32Exception(5), ProvisionOutcome.NeedsElevation),
            (new Win32Exception(2), ProvisionOutcome.Failed),
            (new InvalidOperationException("kaputt"), ProvisionOutcome.Failed),
        })
        {
            svc = new Service { Devices = { Device("EPSON TM-T20III", "USB001") }, Fault = fault };
            Assert.Equal(outcome, new PrinterProvisioner(svc).EnsureDorsalorBon().Outcome);
        }
    }

    [Fact]
    public void PortResolverPrefersReceiptPrintersAndSharedPorts()
    {
        PortResolution preferred = PrinterPortResolver.Resolve(new[] { Device("HP LaserJet", "USB001"), Device("EPSON TM-T20III", "USB002") });
        Assert.Equal(("USB002", false), (preferred.Port, preferred.Ambiguous));

        PortResolution shared = PrinterPortResolver.Resolve(new[] { Device("Star TSP100", "USB003"), Device("Star TSP100 Cutter", "USB003") });
        Assert.Equal(("USB003", false), (shared.Port, shared.Ambiguous));
    }

    [Fact]
    public void PrinterSpecParsesItsForms()
    {
        Assert.Equal(new PrinterSpec(PrinterKind.Net, "bon1", 9100, ""), PrinterSpec.Parse("net:bon1"));
        Assert.Equal(new PrinterSpec(PrinterKind.Net, "bon1", 9101, ""), PrinterSpec.Parse("net:bon1:9101"));
        Assert.Equal(new PrinterSpec(PrinterKind.Net, "bon1:x", 9100, ""), PrinterSpec.Parse("net:bon1:x"));
        Assert.Equal(new PrinterSpec(PrinterKind.Winspool, "", 0, "Dorsalor-Bon"), PrinterSpec.Parse("Dorsalor-Bon"));
        Assert.Null(PrinterSpec.Parse("  "));
    }
}
