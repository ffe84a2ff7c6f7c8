/*
 * Start window that shows one button per stored profile; choosing one opens it through
 * Program.OpenProfile and closes the picker. With zero or one stored profile, the list is skipped
 * and the new-profile dialog opens as soon as the window is shown. Cancelling that dialog closes
 * the picker without creating anything. The store supplies the profiles, the prefilled server
 * address and the creation of new profiles.
 */
namespace LanlaRo;

using System;
using System.Drawing;
using System.Windows.Forms;

using LanlaRo.Profiles;

/// <summary>Startseite: ein grosser Button pro Profil.</summary>
public sealed class ProfilePickerForm : Form
{
    public ProfilePickerForm(ProfileStore store)
    {
        _store = store;
        Text = "Welcher Account?";
        Width = 420;
        Height = 360;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;

        var neu = new Button { Dock = DockStyle.Bottom, Height = 40, Text = "Neues Profil…" };
        neu.Click += (_, _) => Anlegen();

        Controls.Add(_liste);
        Controls.Add(neu);

        ProfileConfig cfg = store.Load();
        // Attached to Shown instead of called here, so the dialog gets a visible owner and Close
        // in Anlegen acts on a shown window.
        if (cfg.Profiles.Count <= 1)
        {
            // Hoechstens ein Profil: gleich den Anlege-Dialog zeigen.
            Shown += (_, _) => Anlegen();
            return;
        }

        foreach (KasseProfile p in cfg.Profiles)
            _liste.Controls.Add(Zeile(p));
    }

    private Control Zeile(KasseProfile p)
    {
        // Marks profiles whose window is already open. They stay clickable and are passed to
        // OpenProfile like any other.
        bool offen = Program.Windows.Any(w => w.ProfileId == p.Id);
        var b = new Button
        {
            Width = 360,
            Height = 48,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = (offen ? "   " + p.Name + "   (geöffnet)" : "   " + p.Name),
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 0, 0, 8),
        };
        // An unparsable colour string falls back to the purple that also appears in
        // NewProfileForm's colour list.
        b.FlatAppearance.BorderColor = SafeColor(p.Color);
        b.FlatAppearance.BorderSize = 3;
        b.Click += (_, _) =>
        {
            Program.OpenProfile(p);
            Close();
        };
        return b;
    }

    private static Color SafeColor(string hex)
    {
        try { return ColorTranslator.FromHtml(hex); }
        catch { return ColorTranslator.FromHtml("#6D5BFF"); }
    }

    private void Anlegen()
    {
        using var f = new NewProfileForm(_store.Resolve(null).ServerUrl);
        // Any result other than OK closes the picker without adding a profile.
        if (f.ShowDialog(this) != DialogResult.OK)
        {
            Close();
            return;
        }
        // The new profile is stored first and then opened immediately, and the picker closes.
        KasseProfile neu = _store.Add(f.ProfileName, f.Color, f.ServerUrl);
        Program.OpenProfile(neu);
        Close();
    }

    private readonly ProfileStore _store;
    /// <summary>
    /// Fills the space above the bottom button as a single top-down column that scrolls when there
    /// are many profiles.
    /// </summary>
    private readonly FlowLayoutPanel _liste = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(12),
    };
}
