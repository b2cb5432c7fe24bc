/*
 * Shows a contact's address with editable first and last name boxes, plus a QR code that encodes
 * them as a vCard 3.0 so the phone's camera can add the contact. The boxes start from currentName,
 * split at its first space, unless that name equals the address after HistoryData.Norm. Every edit
 * in either box rebuilds the vCard and redraws the code through UpdateQr. FullName gives the
 * caller the trimmed name.
 */
using QRCoder;
using Pelravia.Shared;

namespace Pelravia;

/// <summary>
/// The iPhone Camera app recognises vCard 3.0 behind an ordinary QR code and
/// offers a one-tap "Add to Contacts".
/// </summary>
internal sealed class ContactDialog : Form
{
    private readonly TextBox first = new() { Width = 200 };
    private readonly TextBox last = new() { Width = 200 };
    private readonly PictureBox qr = new()
    {
        Size = new Size(240, 240),
        SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Color.White,
    };
    private readonly string address;

    /// <summary>
    /// Joins the trimmed parts and trims again, so an empty last name leaves no trailing space; if
    /// both are empty the result is an empty string.
    /// </summary>
    public string FullName => (first.Text.Trim() + " " + last.Text.Trim()).Trim();

    public ContactDialog(string address, string? currentName)
    {
        this.address = address;
        Text = "Save contact to iPhone";
        Icon = AppIcon.Create();
        Glossy.Apply(this);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(580, 340);
        Font = new Font("Segoe UI", 9.75f);
        BackColor = Color.White;

        // A name that normalises to the address itself counts as no name, so both boxes stay
        // empty.
        if (currentName != null && HistoryData.Norm(currentName) != HistoryData.Norm(address))
        {
            // Splits into at most two parts at the first space: "A B C" gives first "A" and last
            // "B C".
            var parts = currentName.Trim().Split(' ', 2);
            first.Text = parts[0];
            last.Text = parts.Length > 1 ? parts[1] : "";
        }

        // y is the top of the current row; each text box is placed 3 pixels higher than its label.
        int y = 20;
        Controls.Add(MakeLabel(address, y, new Font("Segoe UI Semibold", 12f)));
        y += 40;
        Controls.Add(MakeLabel("First name", y));
        first.Location = new Point(110, y - 3);
        Controls.Add(first);
        y += 34;
        Controls.Add(MakeLabel("Last name", y));
        last.Location = new Point(110, y - 3);
        Controls.Add(last);
        y += 46;
        Controls.Add(MakeLabel("On your iPhone, open the Camera, point it at the code, and tap " +
            "the contact that pops up to add it.\n\nThe name also shows in Pelravia right away.", y));

        qr.Location = new Point(320, 20);
        Controls.Add(qr);
        Controls.Add(new Label
        {
            Text = "Scan with the iPhone Camera",
            AutoSize = true,
            Location = new Point(368, 266),
            ForeColor = Color.Gray,
        });

        var save = new Button { Text = "Done", Width = 90, Height = 30, Location = new Point(470, 296), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 30, Location = new Point(370, 296), DialogResult = DialogResult.Cancel };
        Controls.Add(save);
        Controls.Add(cancel);
        AcceptButton = save;
        CancelButton = cancel;

        first.TextChanged += (_, _) => UpdateQr();
        last.TextChanged += (_, _) => UpdateQr();
        UpdateQr();
        Shown += (_, _) => { first.Focus(); first.SelectAll(); };
    }

    /// <summary>
    /// The backslash is escaped first, so the backslashes added for ";" and "," are not doubled
    /// again. Example: a;b\c becomes a\;b\\c.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,");

    /// <summary>vCard 3.0 header/body fields are separated by ";", so they are escaped.</summary>
    public static string VCard(string first, string last, string address)
    {
        string full = (first + " " + last).Trim();
        // Any address containing "@" is written as an internet email; anything else is written as
        // a cell number.
        string contact = address.Contains('@') ? "EMAIL;TYPE=INTERNET:" + address : "TEL;TYPE=CELL:" + address;
        // N lists last name then first name, leaving the remaining components empty; FN falls back
        // to the address when both names are empty. Every line ends in CRLF.
        return $"BEGIN:VCARD\r\nVERSION:3.0\r\nN:{Escape(last)};{Escape(first)};;;\r\n" +
               $"FN:{Escape(full.Length > 0 ? full : address)}\r\n{contact}\r\nEND:VCARD";
    }

    private void UpdateQr()
    {
        // The whole code is regenerated on each keystroke with medium error correction and drawn
        // at 8 pixels per module.
        byte[] png = new PngByteQRCode(
            new QRCodeGenerator().CreateQrCode(
                VCard(first.Text.Trim(), last.Text.Trim(), address),
                QRCodeGenerator.ECCLevel.M)).GetGraphic(8);
        // The previous bitmap is disposed only after the new one is assigned, so the PictureBox is
        // never left showing a disposed image.
        var old = qr.Image;
        using var ms = new MemoryStream(png);
        qr.Image = new Bitmap(ms);
        old?.Dispose();
    }

    /// <summary>
    /// Labels sit at the left margin and wrap at 290 pixels, which keeps them clear of the QR code
    /// placed at x 320.
    /// </summary>
    private Label MakeLabel(string text, int top, Font? f = null) => new()
    {
        Text = text,
        AutoSize = true,
        Location = new Point(20, top),
        Font = f ?? Font,
        MaximumSize = new Size(290, 0),
    };
}
