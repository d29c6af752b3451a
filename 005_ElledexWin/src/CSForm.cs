using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Elledex.Win;

/// <summary>
/// Connection-string dialog ("-cst", or when no connection string is configured). The text is
/// stored encrypted (Base64, see StringConverter.EncryptToBase64String) as the value "Connection"
/// of the current user's Elledex registry key, where Program.GetConnectionString reads it.
/// </summary>
public class CSForm : Form
{
    public const string ConnectionValueName = "Connection";

    private readonly TextBox connectionTextBox;
    private readonly Button okButton;
    private readonly Button cancelButton;

    public CSForm()
    {
        Text = "Elledex - Verbindung zur Datenbank";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(560, 170);

        var label = new Label
        {
            Text = "ConnectionString (z.B. XpoProvider=MSSqlServer;Data Source=Server;Initial Catalog=Elledex;Integrated Security=True):",
            Location = new Point(12, 12),
            Size = new Size(536, 32),
        };
        connectionTextBox = new TextBox
        {
            Location = new Point(12, 48),
            Size = new Size(536, 72),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
        };
        okButton = new Button { Text = "Speichern", Location = new Point(392, 132), Size = new Size(75, 26) };
        cancelButton = new Button { Text = "Abbrechen", Location = new Point(473, 132), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
        okButton.Click += OkButton_Click;

        Controls.Add(label);
        Controls.Add(connectionTextBox);
        Controls.Add(okButton);
        Controls.Add(cancelButton);
        AcceptButton = okButton;
        CancelButton = cancelButton;

        connectionTextBox.Text = LoadConnectionString() ?? string.Empty;
    }

    /// <summary>The text in the dialog.</summary>
    public string ConnectionString
    {
        get => connectionTextBox.Text.Trim();
        set => connectionTextBox.Text = value ?? string.Empty;
    }

    /// <summary>The current user's stored connection string, decrypted; null when none is stored.</summary>
    public static string LoadConnectionString()
    {
        using var key = Registry.CurrentUser.GetSubKeyElledex(false);
        return key?.GetValue(ConnectionValueName)?.ToString()?.DecryptFromBase64String();
    }

    /// <summary>
    /// Stores the connection string encrypted for the current user; an empty one removes the value.
    /// </summary>
    public static void SaveConnectionString(string connectionString)
    {
        using var key = Registry.CurrentUser.GetSubKeyElledex(true);
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            key.DeleteValue(ConnectionValueName, false);
            return;
        }
        key.SetValue(ConnectionValueName, connectionString.Trim().EncryptToBase64String(), RegistryValueKind.String);
    }

    private void OkButton_Click(object sender, EventArgs e)
    {
        try
        {
            SaveConnectionString(ConnectionString);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            ex.Message.ShowMsgBox(MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
