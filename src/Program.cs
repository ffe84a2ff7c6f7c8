using LanlaRo.Hardware;
using LanlaRo.Profiles;

namespace LanlaRo;

internal static class Program
{
    private static ProfileStore _store = null!;
    private static NativeHost _host = null!;
    private static readonly List<MainForm> _windows = new();
    private static int _openForms;
    private static UpdateInfo? _pendingUpdate;

    /// <summary>Die offenen Kassenfenster.</summary>
    public static IReadOnlyList<MainForm> Windows => _windows;

    [STAThread]
    private static void Main()
    {
        VelopackApp.Build().Run();
        AgentHost.Start();
        ApplicationConfiguration.Initialize();

        // Richtet den USB-Bondrucker ein; fragen muss der Aufrufer, still aufgeben gilt nicht.
        ProvisionResult printer = new PrinterProvisioner(new WindowsPrinterService()).EnsureDorsalorBon();
        if (printer.Outcome is ProvisionOutcome.Ambiguous or ProvisionOutcome.NeedsElevation)
            MessageBox.Show(printer.Message, "Bondrucker",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);

        _store = new ProfileStore(ProfileStore.DefaultPath);
        // Ein NativeHost fuer alle Fenster: die Hardware-Sperren gelten programmweit.
        _host = new NativeHost(_store.DeviceSettings, _store.SaveDeviceSettings, PrinterTargetFactory.Create);

        if (_store.Load().Profiles.Count > 1)
            Show(new ProfilePickerForm(_store));
        else
            OpenProfile(_store.Resolve(null!));

        if (_openForms > 0)
            Application.Run();
        AgentHost.Stop();

        if (_pendingUpdate != null)
            Updater.ApplyOnExit(_pendingUpdate);
    }

    public static void OpenProfile(KasseProfile profile)
    {
        MainForm? open = _windows.FirstOrDefault(w => w.ProfileId == profile.Id);
        if (open != null)
        {
            if (open.WindowState == FormWindowState.Minimized) open.WindowState = FormWindowState.Maximized;
            open.Activate();
            return;
        }

        var form = new MainForm(profile, _store, _host);
        _windows.Add(form);
        form.FormClosed += (_, _) =>
        {
            _windows.Remove(form);
            _pendingUpdate = form.PendingUpdate ?? _pendingUpdate;
        };
        Show(form);
    }

    /// <summary>Das Programm endet, wenn sein letztes Fenster geschlossen wird.</summary>
    private static void Show(Form form)
    {
        _openForms++;
        form.FormClosed += (_, _) =>
        {
            if (--_openForms == 0) Application.ExitThread();
        };
        form.Show();
    }
}
