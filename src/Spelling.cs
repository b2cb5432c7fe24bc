/*
 * Adds red wavy underlines and spelling suggestions to a TextBox through the Windows
 * spell-checking COM interfaces. Attach picks a supported language and builds the instance, which
 * subclasses the box's window. Text changes are debounced into Recheck, which stores the error
 * ranges and invalidates the box. Each WM_PAINT then redraws the squiggles over the painted text.
 * The right-click menu reads the same ranges to offer suggestions, Add and Ignore, then rebuilds
 * its standard edit commands. Every COM failure is swallowed or logged, so the box keeps working
 * without underlines.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;

namespace Pelravia;

/// Underlines misspelled words in a TextBox using Windows' own spell checker,
/// and puts the right-click menu's suggestions at the top of it. Best-effort
/// by design: if the COM call isn't there, the box just stays
/// red-underline-free and nothing else breaks.
sealed partial class Spelling : NativeWindow
{
    readonly TextBox box;
    readonly ISpellChecker checker;
    readonly System.Windows.Forms.Timer delay = new() { Interval = 350 };
    /// <summary>
    /// Character ranges of the current misspellings in box.Text. Recheck replaces the whole list,
    /// so painting and the menu never see a half-built one.
    /// </summary>
    List<(int Start, int Length)> errors = new();
    /// <summary>
    /// Created on the first suggestion shown and reused by every later menu.
    /// </summary>
    Font? bold;

    Spelling(TextBox box, ISpellChecker checker)
    {
        this.box = box;
        this.checker = checker;
        // Subclassing the box's window routes its messages through WndProc below. The
        // HandleCreated hook repeats this whenever the handle is recreated.
        if (box.IsHandleCreated) AssignHandle(box.Handle);
        box.HandleCreated += (_, _) => AssignHandle(box.Handle);
        box.HandleDestroyed += (_, _) => ReleaseHandle();
        // Every keystroke restarts the 350 ms timer, so Recheck runs once, 350 ms after typing
        // pauses.
        box.TextChanged += (_, _) => { delay.Stop(); delay.Start(); };   // trailing debounce
        delay.Tick += (_, _) => { delay.Stop(); Recheck(); };
        // The weak table keeps this otherwise unreferenced instance alive as long as the box
        // lives. It also lets ErrorCount and SuggestionCount find it.
        attached.AddOrUpdate(box, this);
        var menu = new ContextMenuStrip();
        menu.Opening += (_, e) => FillMenu(menu);
        box.ContextMenu = null;       // Mono's TextBox brings its own menu, which would be shown instead
        box.ContextMenuStrip = menu;
        // Underlines any text the box already holds when it is attached.
        Recheck();
    }

    /// Attach to a box if Windows can spell-check its language on this system;
    /// silently does nothing otherwise.
    public static bool Attach(TextBox box)
    {
        try
        {
            var factory = (ISpellCheckerFactory)new SpellCheckerFactoryClass();
            // Candidates are tried in order: UI culture, then formatting culture, then en-US. The
            // first non-empty tag the factory supports wins, and later ones are never tried.
            foreach (var lang in new[] { CultureInfo.CurrentUICulture.Name, CultureInfo.CurrentCulture.Name, "en-US" })
                if (!string.IsNullOrEmpty(lang) && factory.IsSupported(lang) != 0)
                { new Spelling(box, factory.CreateSpellChecker(lang)); return true; }
        }
        catch (Exception ex) { Program.Log($"spelling: not available ({ex.GetType().Name})"); }
        // Reached when no candidate is supported or COM creation throws, so the box gets no
        // checker.
        return false;
    }

    /// Number of squiggled words found; -1 if the box has no spell checker.
    public static int ErrorCount(TextBox box)
        => attached.TryGetValue(box, out var s) ? s.errors.Count : -1;

    /// How many replacement words the right-click gets for a word;
    /// -1 for a box without a spell checker.
    public static int SuggestionCount(TextBox box, string word)
        => attached.TryGetValue(box, out var s) ? s.Suggestions(word).Count : -1;

    void Recheck()
    {
        var found = new List<(int, int)>();
        var text = box.Text;
        // Empty text skips the COM call and leaves found empty, which clears every squiggle.
        if (text.Length > 0)
        {
            try
            {
                var errs = checker.Check(text);
                // Next returns 0 while an error is produced. Any other result, or a null error,
                // ends the loop.
                for (ISpellingError? e; errs.Next(out e) == 0 && e is not null;)
                {
                    // Entries whose corrective action is 0 are skipped and never underlined.
                    if (e.CorrectiveAction != 0)   // a genuine miss
                        found.Add(((int)e.StartIndex, (int)e.Length));
                    if (Marshal.IsComObject(e)) Marshal.ReleaseComObject(e);
                }
                if (Marshal.IsComObject(errs)) Marshal.ReleaseComObject(errs);
            }
            catch (Exception) { }
        }
        errors = found;
        // The repaint this triggers is what makes WndProc redraw the new squiggles.
        box.Invalidate();
    }

    (int Start, int Length)? ErrorAt(int index)
        => errors.Cast<(int Start, int Length)?>().FirstOrDefault(x => index >= x!.Value.Start && index <= x.Value.Start + x.Value.Length);

    void FillMenu(ContextMenuStrip menu)
    {
        menu.Items.Clear();
        // A pending debounce means the stored ranges may describe older text. Rechecking first
        // keeps the offsets used below valid.
        if (delay.Enabled) { delay.Stop(); Recheck(); }   // the text changed since the last check
        // The character under the mouse pointer is used, not the text caret.
        var caret = box.GetCharIndexFromPosition(box.PointToClient(Cursor.Position));
        // The end index is inclusive. For an error at Start 4 with Length 3, indexes 4 through 7
        // match, so clicking just after the word still counts.
        if (ErrorAt(caret) is { } err)
        {
            var word = box.Text.Substring(err.Start, err.Length);
            // Each suggestion item replaces exactly the stored range with its word.
            var suggestions = Suggestions(word);
            foreach (var s in suggestions)
                menu.Items.Add(new ToolStripMenuItem(s, null, (_, _) => Replace(err, s)) { Font = bold ??= new Font(menu.Font, FontStyle.Bold) });
            if (suggestions.Count == 0)
                menu.Items.Add(new ToolStripMenuItem("No suggestions") { Enabled = false });
            menu.Items.Add("Add to dictionary", null, (_, _) =>
            {
                try { checker.Add(word); } catch (Exception) { }
                // The rebuilt ranges drop the word just added or ignored, and the repaint removes
                // its squiggle.
                Recheck();
            });
            menu.Items.Add("Ignore", null, (_, _) =>
            {
                try { checker.Ignore(word); } catch (Exception) { }
                Recheck();
            });
            menu.Items.Add(new ToolStripSeparator());
        }
        menu.Items.Add(new ToolStripMenuItem("Undo", null, (_, _) => box.Undo()) { Enabled = box.CanUndo });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Cut", null, (_, _) => box.Cut()) { Enabled = box.SelectionLength > 0 });
        menu.Items.Add(new ToolStripMenuItem("Copy", null, (_, _) => box.Copy()) { Enabled = box.SelectionLength > 0 });
        menu.Items.Add(new ToolStripMenuItem("Paste", null, (_, _) => box.Paste()) { Enabled = Clipboard.ContainsText() });
        menu.Items.Add(new ToolStripMenuItem("Select all", null, (_, _) => box.SelectAll()) { Enabled = box.TextLength > 0 });
    }

    List<string> Suggestions(string word)
    {
        var list = new List<string>();
        try
        {
            var strings = checker.Suggest(word);
            var one = new string?[1];
            var fetched = Marshal.AllocCoTaskMem(4);      // IEnumString::Next wants a count out-pointer
            try
            {
                // Fetches one string per call and stops after 6. It also stops when Next fails or
                // reports a count other than 1.
                while (list.Count < 6 && strings.Next(1, one, fetched) == 0 && Marshal.ReadInt32(fetched) == 1 && one[0] is not null)
                    list.Add(one[0]!);
            }
            finally { Marshal.FreeCoTaskMem(fetched); }
            // Releasing the enumerator here frees it now instead of waiting for finalization.
            if (Marshal.IsComObject(strings)) Marshal.ReleaseComObject(strings);
        }
        catch (Exception ex) { Program.Log($"spelling: suggestions failed ({ex.GetType().Name})"); }
        return list;
    }

    void Replace((int Start, int Length) err, string with)
    {
        box.Select(err.Start, err.Length);
        // Setting SelectedText raises TextChanged, so the normal debounce rechecks the edited
        // text.
        box.SelectedText = with;
        box.Focus();
    }

    protected override void WndProc(ref Message m)
    {
        // The box paints itself first, so the squiggles land on top of finished text.
        base.WndProc(ref m);
        if (m.Msg == 0x000F && errors.Count > 0)      // WM_PAINT: draw over the finished text
            DrawSquiggles();
    }

    void DrawSquiggles()
    {
        using var g = Graphics.FromHwnd(box.Handle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Color.FromArgb(230, 40, 40), 1.2f);
        var text = box.Text;
        foreach (var (start, length) in errors)
        {
            // Skips ranges that run past the current text, such as ones stored before a deletion.
            if (start + length > text.Length) continue;
            var a = box.GetPositionFromCharIndex(start);
            var b = box.GetPositionFromCharIndex(start + length - 1);
            var lastW = TextRenderer.MeasureText(text.Substring(start + length - 1, 1), box.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
            // If the last letter sits on the same row as the first, the line ends at that letter's
            // right edge. Otherwise the word wrapped, and the line runs to 4 pixels short of the
            // client width.
            var right = b.Y == a.Y ? b.X + lastW : box.ClientSize.Width - 4;   // long words wrap
            var y = a.Y + box.Font.Height - 2;
            // Rows scrolled above or below the visible area are not drawn.
            if (y < 0 || y > box.ClientSize.Height) continue;
            var pts = new List<PointF>();
            // Points are placed every 2 pixels with offsets of 0, 2, 0, 2. For example, a.X gets
            // 0, a.X+2 gets 2 and a.X+4 gets 0, giving a zigzag that repeats every 4 pixels.
            for (int x = a.X; x <= right; x += 2) pts.Add(new PointF(x, y + (((x - a.X) / 2) % 2 == 0 ? 0 : 2)));
            if (pts.Count > 1) g.DrawLines(pen, pts.ToArray());
        }
    }

    static readonly ConditionalWeakTable<TextBox, Spelling> attached = new();

    /// <summary>
    /// These interfaces are called by vtable slot, so members must stay in their declared order.
    /// Removing or reordering one shifts every later call.
    /// </summary>
    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISpellCheckerFactory
    {
        IEnumString SupportedLanguages { get; }
        int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
        ISpellChecker CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
    }

    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISpellChecker
    {
        string LanguageTag { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
        IEnumSpellingError Check([MarshalAs(UnmanagedType.LPWStr)] string text);
        IEnumString Suggest([MarshalAs(UnmanagedType.LPWStr)] string word);
        void Add([MarshalAs(UnmanagedType.LPWStr)] string word);
        void Ignore([MarshalAs(UnmanagedType.LPWStr)] string word);
    }

    [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IEnumSpellingError
    {
        /// <summary>
        /// PreserveSig returns the raw result instead of throwing when the enumeration ends.
        /// </summary>
        [PreserveSig] int Next(out ISpellingError? value);   // 0 = one more, 1 = done
    }

    [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ISpellingError
    {
        uint StartIndex { get; }
        uint Length { get; }
        int CorrectiveAction { get; }
        string? Replacement { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
    }
}
