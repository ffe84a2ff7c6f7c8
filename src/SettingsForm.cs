namespace LanlaRo;

using System;
using System.Windows.Forms;

using LanlaRo.Profiles;

/// <summary>Einstellungen des Profils: Name, Kennfarbe, Server-Adresse, Abmelden, Profile.</summary>
public sealed class SettingsForm : Form
{
    public SettingsForm(ProfileStore store, KasseProfile profile, MainForm main)
    {
        Text = "Einstellungen";
        Width = 440;
        Height = 370;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;

        foreach ((string name, string _) in NewProfileForm.Farben)
            _color.Items.Add(name);
        _color.SelectedIndex = Math.Max(0, Array.FindIndex(NewProfileForm.Farben,
            f => string.Equals(f.Hex, profile.Color, StringComparison.OrdinalIgnoreCase)));
        _name.Text = profile.Name;
        _url.Text = profile.ServerUrl;

        var save = new Button { Left = 300, Top = 200, Width = 100, Text = "Speichern", DialogResult = DialogResult.OK };
        AcceptButton = save;
        save.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_name.Text))
            {
                MessageBox.Show(this, "Bitte einen Namen eingeben.", "Einstellungen");
                DialogResult = DialogResult.None;
                return;
            }
            store.Rename(profile.Id, _name.Text.Trim(), NewProfileForm.Farben[_color.SelectedIndex].Hex, _url.Text.Trim());
        };

        var signOut = new Button { Left = 20, Top = 250, Width = 180, Text = "Abmelden" };
        signOut.Click += async (_, _) => await main.SignOutAsync();

        var clear = new Button { Left = 220, Top = 250, Width = 180, Text = "Zugangsdaten löschen" };
        clear.Click += async (_, _) => await main.ClearCredentialsAsync();

        var profiles = new Button { Left = 20, Top = 290, Width = 180, Text = "Profile…" };
        profiles.Click += (_, _) =>
        {
            // Mit nur einem Profil zeigt die Auswahl gleich den Anlege-Dialog.
            using var picker = new ProfilePickerForm(store);
            picker.ShowDialog(this);
        };

        var remove = new Button { Left = 220, Top = 290, Width = 180, Text = "Profil entfernen" };
        remove.Click += (_, _) =>
        {
            try { store.Remove(profile.Id); }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(this, ex.Message, "Profil entfernen");
                return;
            }
            Close();
            // Erst nach dem Dialog schliessen, damit MainForm.OpenSettings zu Ende laufen kann.
            main.BeginInvoke(new Action(main.Close));
        };

        Controls.AddRange(new Control[]
        {
            new Label { Left = 20, Top = 20, Width = 380, Text = "Name" }, _name,
            new Label { Left = 20, Top = 80, Width = 380, Text = "Kennfarbe" }, _color,
            new Label { Left = 20, Top = 140, Width = 380, Text = "Server-Adresse" }, _url,
            save, signOut, clear, profiles, remove,
        });
    }

    private readonly TextBox _name = new() { Left = 20, Top = 40, Width = 380 };
    private readonly ComboBox _color = new()
    {
        Left = 20, Top = 100, Width = 180, DropDownStyle = ComboBoxStyle.DropDownList,
    };
    private readonly TextBox _url = new() { Left = 20, Top = 160, Width = 380 };
}
