/*
 * Modal dialog that collects a name, an identifying colour from a fixed list, and a server address
 * for a new profile. The address is prefilled from the constructor argument. After ShowDialog
 * returns OK, the caller reads the trimmed results through the three properties. An empty name
 * keeps the dialog open.
 */
namespace LanlaRo;

using System;
using System.Windows.Forms;

/// <summary>Name + Kennfarbe + Ziel-System fuer ein neues Profil.</summary>
public sealed class NewProfileForm : Form
{
    public NewProfileForm(string vorbelegteServerUrl)
    {
        Text = "Neues Profil";
        Width = 440;
        Height = 290;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;

        // Items are added in the order of Farben, so SelectedIndex indexes Farben directly in
        // Color. Selecting index 0 and using a DropDownList means the index is never -1.
        foreach ((string name, string _) in Farben)
            _color.Items.Add(name);
        _color.SelectedIndex = 0;
        _url.Text = vorbelegteServerUrl;

        var ok = new Button { Left = 300, Top = 200, Width = 100, Text = "Anlegen", DialogResult = DialogResult.OK };
        var cancel = new Button { Left = 190, Top = 200, Width = 100, Text = "Abbrechen", DialogResult = DialogResult.Cancel };
        AcceptButton = ok;
        CancelButton = cancel;
        // Setting DialogResult back to None cancels the close that the OK button's own
        // DialogResult would cause. This also applies to Enter, which goes through AcceptButton.
        ok.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(_name.Text))
            {
                MessageBox.Show(this, "Bitte einen Namen eingeben.", "Neues Profil");
                DialogResult = DialogResult.None;
            }
        };

        Controls.AddRange(new Control[]
        {
            new Label { Left = 20, Top = 20, Width = 380, Text = "Name" }, _name,
            new Label { Left = 20, Top = 80, Width = 380, Text = "Kennfarbe" }, _color,
            new Label { Left = 20, Top = 140, Width = 380, Text = "Server-Adresse" }, _url,
            ok, cancel,
        });
    }

    /// <summary>
    /// Trimmed, so a whitespace-only name, already rejected by the OK check, cannot slip through as
    /// an empty name.
    /// </summary>
    public string ProfileName => _name.Text.Trim();
    public string Color => Farben[_color.SelectedIndex].Hex;
    public string ServerUrl => _url.Text.Trim();

    /// <summary>
    /// The order defines the combo box entries. Each entry pairs a display name with an HTML hex
    /// colour.
    /// </summary>
    internal static readonly (string Name, string Hex)[] Farben =
    {
        ("Orange", "#E8A33D"), ("Türkis", "#00A0A0"), ("Grün", "#3FA34D"),
        ("Rot", "#C4453C"), ("Lila", "#6D5BFF"),
    };

    private readonly TextBox _name = new() { Left = 20, Top = 40, Width = 380 };
    private readonly ComboBox _color = new()
    {
        Left = 20, Top = 100, Width = 180, DropDownStyle = ComboBoxStyle.DropDownList,
    };
    private readonly TextBox _url = new() { Left = 20, Top = 160, Width = 380 };
}
