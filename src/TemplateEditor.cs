/*
 * Modal dialog that edits one template's text. Save is enabled only while the trimmed text is
 * non-empty. Both buttons close the dialog through their DialogResult, and the caller reads Value
 * after OK.
 */
namespace Pelravia;

/// The one-template editor, as its own dialog: a roomy box, Save, Cancel.
sealed class TemplateEditor : Form
{
    readonly TextBox box;
    /// <summary>
    /// Trimmed, so text made only of spaces or line breaks counts as empty.
    /// </summary>
    public string Value => box.Text.Trim();
    public MicButton Mic { get; }

    public TemplateEditor(string text)
    {
        Text = "Template"; Icon = AppIcon.Create(); Glossy.Apply(this, allowImmersive: true);
        FormBorderStyle = FormBorderStyle.FixedSingle; MinimizeBox = MaximizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(420, 222);
        Controls.Add(new Label { Text = "Message (use {name} for the person's first name):", Location = new(16, 12), AutoSize = true });
        box = new TextBox { Text = text, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        box.SetBounds(16, 36, 342, 112);
        var count = new Label { AutoSize = true, Location = new Point(16, 152), ForeColor = Theme.SubText };
        // The mic button writes into the box and uses the count label beneath it.
        Mic = new MicButton(box, count, Theme.Dark ? Color.White : Color.FromArgb(70, 70, 78), BackColor, 30) { Location = new(364, 36) };
        new BigToolTip().SetToolTip(Mic, "Speak your text (Win+H)");
        // The result is ignored: without a checker the box simply has no underlines.
        Spelling.Attach(box);
        var ok = new Button { Text = "Save", Width = 90, Height = 30, Location = new Point(218, 178), DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 30, Location = new Point(314, 178), DialogResult = DialogResult.Cancel };
        Controls.AddRange(new Control[] { box, Mic, count, ok, cancel });
        CancelButton = cancel;
        // Keeps Save disabled while the message would be blank.
        box.TextChanged += (_, _) => ok.Enabled = Value.Length > 0;
        // Sets the starting state for the text passed in, since TextChanged has not fired yet.
        ok.Enabled = Value.Length > 0;
    }
}
