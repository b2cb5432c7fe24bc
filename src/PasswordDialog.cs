/*
 * Asks for the password of an encrypted iPhone backup; the caller reads Password once the dialog
 * closes. Open history and Enter close it with OK, and Not now and Escape close it with Cancel.
 */
namespace Pelravia;

internal sealed class PasswordDialog : Form
{
    /// <summary>
    /// The box shows the system's mask character in place of what is typed; Password returns the
    /// text exactly, even empty.
    /// </summary>
    private readonly TextBox box = new() { UseSystemPasswordChar = true, Width = 360 };

    public string Password => box.Text;

    public PasswordDialog()
    {
        Text = "Encrypted iPhone backup";
        Glossy.Apply(this);
        Icon = AppIcon.Create();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(400, 230);
        Font = new Font("Segoe UI", 9.75f);

        var note = new Label
        {
            Location = new Point(18, 16),
            Size = new Size(364, 110),
            Text = "Your iPhone backup is encrypted. To show your message history, enter "
                 + "the backup password: the one chosen in Apple Devices (or iTunes) when "
                 + "Encrypt local backup was turned on. It's not the iPhone's passcode.\n\n"
                 + "Pelravia doesn't keep the password, only a key made from it that just "
                 + "your Windows account can use.",
        };
        box.Location = new Point(18, 132);
        Controls.Add(note);
        Controls.Add(box);

        var ok = new Button { Text = "Open history", Width = 110, Height = 30, Location = new Point(176, 180), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Not now", Width = 90, Height = 30, Location = new Point(292, 180), DialogResult = DialogResult.Cancel };
        Controls.AddRange([ok, cancel]);
        // With AcceptButton set, Enter in the box presses Open history.
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
