/*
 * Holds process-wide appearance settings: light or dark mode, chat background, reading font and
 * text scale. It turns them into colours, fonts and control styles. Colour properties read Dark
 * each time they are accessed, so Set, SetBackground and SetFont must run before controls are
 * styled. Controls styled earlier keep their old colours until they are styled again. TitleBar and
 * ScrollBars send the current mode to Windows, and only for controls whose handle already exists.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Pelravia;

static class Theme
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd,
        int attr,
        ref int value,
        int size);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hwnd, string app, string? idList);

    public static bool Dark { get; private set; }
    public static string Mode { get; private set; } = "system";

    public static void Set(string mode)
    {
        // Any value other than "light" or "dark", including null, falls back to following Windows.
        Mode = mode is "light" or "dark" ? mode : "system";
        Dark = Mode == "dark" || (Mode == "system" && WindowsIsDark());
    }

    private static bool WindowsIsDark()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A value of 0 means Windows apps use dark mode. A missing key, a missing value or a
            // non-integer value counts as light.
            return k?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch (Exception)
        {
            // Any registry error also counts as light.
            return false;
        }
    }

    private static Color Pick(Color light, Color dark)
        => Dark ? dark : light;
    public static void SetBackground(string name)
        => BackgroundName = Backgrounds.Any(b => b.Name == name) ? name : "Default";

    /// <summary>
    /// Tints the chat background toward blue: 32% in dark mode and 16% in light mode.
    /// </summary>
    public static Color SelectedRow
        => Mix(ChatBack, Dark ? Color.FromArgb(90, 140, 230) : Color.FromArgb(0, 110, 255),
               Dark ? 0.32 : 0.16);

    /// <summary>
    /// Blends each channel linearly: t = 0 gives a and t = 1 gives b. The int cast truncates, so a
    /// white channel mixed toward 0 at t = 0.16 gives 255 - 40.8 = 214.2, which becomes 214. The
    /// result is always opaque.
    /// </summary>
    public static Color Mix(Color a, Color b, double t)
        => Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t),
                          (int)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Each background has a light and a dark variant, looked up by name. Names must stay unique
    /// and "Default" must stay in the list, because the fallback and ChatBack depend on it.
    /// </summary>
    public static readonly (string Name, Color Light, Color Dark)[] Backgrounds =
    [
        ("Default",  Color.White,                   Color.FromArgb(28, 28, 30)),
        ("Cloud",    Color.FromArgb(243, 244, 246), Color.FromArgb(36, 37, 40)),
        ("Slate",    Color.FromArgb(232, 236, 242), Color.FromArgb(30, 34, 42)),
        ("Sky",      Color.FromArgb(230, 242, 255), Color.FromArgb(22, 34, 52)),
        ("Ocean",    Color.FromArgb(214, 230, 250), Color.FromArgb(16, 30, 50)),
        ("Teal",     Color.FromArgb(224, 244, 245), Color.FromArgb(18, 40, 42)),
        ("Mint",     Color.FromArgb(228, 247, 238), Color.FromArgb(20, 42, 34)),
        ("Sage",     Color.FromArgb(236, 242, 228), Color.FromArgb(32, 40, 28)),
        ("Forest",   Color.FromArgb(220, 236, 222), Color.FromArgb(18, 36, 24)),
        ("Butter",   Color.FromArgb(255, 249, 219), Color.FromArgb(48, 44, 22)),
        ("Sand",     Color.FromArgb(245, 238, 226), Color.FromArgb(44, 38, 30)),
        ("Peach",    Color.FromArgb(255, 239, 226), Color.FromArgb(54, 36, 26)),
        ("Blush",    Color.FromArgb(252, 235, 240), Color.FromArgb(52, 30, 38)),
        ("Rose",     Color.FromArgb(248, 224, 230), Color.FromArgb(60, 26, 36)),
        ("Lavender", Color.FromArgb(240, 234, 252), Color.FromArgb(36, 30, 52)),
        ("Lilac",    Color.FromArgb(232, 224, 248), Color.FromArgb(44, 32, 64)),
    ];

    public static string BackgroundName { get; private set; } = "Default";


    public static readonly string[] Fonts =
    {
        "Segoe UI", "Arial", "Calibri", "Verdana", "Tahoma",
        "Trebuchet MS", "Georgia", "Cambria", "Candara", "Corbel"
    };

    /// <summary>
    /// Multipliers offered to the user. They are applied to every size passed to Reading.
    /// </summary>
    public static readonly (string Name, double Scale)[] Sizes =
    {
        ("Small", 0.9), ("Normal", 1.0), ("Large", 1.15), ("Larger", 1.3), ("Largest", 1.5)
    };

    public static string FontName { get; private set; } = "Segoe UI";
    public static double Scale { get; private set; } = 1.0;

    public static void SetFont(string name, double scale)
    {
        FontName = name is not null && Installed(name) ? name : "Segoe UI";
        // The clamp range of 0.8 to 1.6 is a little wider than the 0.9 to 1.5 offered in Sizes.
        Scale = Math.Clamp(scale, 0.8, 1.6);
    }

    /// <summary>
    /// GDI+ quietly substitutes another family when the requested font is missing, so the name of
    /// the font it actually created shows whether the font is installed.
    /// </summary>
    public static bool Installed(string name)
    {
        using var font = new Font(name, 10);
        return font.Name.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bold Segoe UI uses the Semibold family instead of a bold style. The size is scaled, so 10 at
    /// scale 1.15 becomes 11.5. The caller owns and disposes the returned font.
    /// </summary>
    public static Font Reading(float size, bool bold = false)
        => bold && FontName == "Segoe UI"
            ? new Font("Segoe UI Semibold", (float)(size * Scale))
            : new Font(FontName, (float)(size * Scale), bold ? FontStyle.Bold : FontStyle.Regular);

    public static readonly Color ChromeText = Color.White;

    public static readonly Color Mine = Color.FromArgb(0, 122, 255);

    /// Speaking partner's speech bubbles (the user's own are always blue).
    public static Color Theirs => Pick(Color.FromArgb(233, 233, 235), Color.FromArgb(58, 58, 62));

    public static Color Placeholder => Pick(Color.FromArgb(242, 242, 245), Color.FromArgb(44, 44, 48));

    public static Color MatchText => Pick(Color.FromArgb(0, 90, 200), Color.FromArgb(110, 170, 255));

    /// The conversation colour.
    public static Color ChatBack
    {
        get
        {
            // The lookup cannot fail because SetBackground only ever stores a listed name.
            var background = Backgrounds.First(b => b.Name == BackgroundName);
            return Pick(background.Light, background.Dark);
        }
    }

    public static Color InputBack => Pick(Color.White, Color.FromArgb(40, 40, 44));
    public static Color Badge => Pick(Color.FromArgb(246, 246, 248), Color.FromArgb(66, 66, 72));

    public static Color Chrome => Pick(Color.FromArgb(124, 124, 130), Color.FromArgb(52, 52, 56));

    public static Color Edge => Pick(Color.FromArgb(84, 84, 90), Color.FromArgb(18, 18, 20));

    public static Color ChromeTextDim => Pick(Color.FromArgb(222, 222, 226), Color.FromArgb(170, 170, 176));

    public static Color Back => Pick(Color.White, Color.FromArgb(28, 28, 30));

    public static Color Text => Pick(Color.Black, Color.FromArgb(236, 236, 240));

    public static Color SubText => Pick(Color.DimGray, Color.FromArgb(160, 160, 168));

    public static Color Meta => Pick(Color.FromArgb(140, 140, 145), Color.FromArgb(150, 150, 158));

    public static Color Selected => Pick(Color.FromArgb(222, 235, 255), Color.FromArgb(40, 62, 98));

    public static Color RowLine => Pick(Color.FromArgb(238, 238, 240), Color.FromArgb(44, 44, 48));

    /// <summary>
    /// The caller owns the returned bitmap. The fill covers pixels 0 to 14, and the outline, drawn
    /// at 0 and 15, frames it inside the 16×16 image.
    /// </summary>
    public static Bitmap Swatch(Color c)
    {
        var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        using (var b = new SolidBrush(c)) { g.FillRectangle(b, 0, 0, 15, 15); }
        g.DrawRectangle(Pens.Gray, 0, 0, 15, 15);
        return bmp;
    }

    /// Flat style for ordinary dialog buttons.
    public static void LightButtons(params Button[] buttons)
    {
        foreach (var b in buttons)
        {
            b.BackColor = Pick(Color.FromArgb(246, 246, 248), Color.FromArgb(72, 72, 78));
            b.ForeColor = Pick(Color.Black, Color.White);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Pick(Color.FromArgb(188, 188, 196), Color.FromArgb(96, 96, 104));
            b.FlatAppearance.MouseOverBackColor = Pick(Color.FromArgb(232, 240, 252), Color.FromArgb(88, 88, 96));
        }
    }

    /// Chromeless colour-filled icon buttons.
    public static void IconButtons(params Button[] buttons)
    {
        foreach (var b in buttons)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.UseVisualStyleBackColor = false;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Chrome;
            b.ForeColor = ChromeText;
            // Hover lightens the chrome colour toward white and pressing darkens it toward black,
            // so feedback works in both modes.
            b.FlatAppearance.MouseOverBackColor = Mix(Chrome, Color.White, Dark ? 0.10 : 0.18);
            b.FlatAppearance.MouseDownBackColor = Mix(Chrome, Color.Black, 0.15);
            b.Cursor = Cursors.Hand;
        }
    }

    public static void TitleBar(Form f)
    {
        // Without a handle there is no window to change. Callers must call this again once the
        // handle exists.
        if (!f.IsHandleCreated) { return; }
        int on = Dark ? 1 : 0;   // DWMWA_USE_IMMERSIVE_DARK_MODE
        // The 4 is the byte size of the int being passed. The return code is ignored.
        DwmSetWindowAttribute(f.Handle, 20, ref on, 4);
    }

    public static void ScrollBars(Control c)
    {
        // Gives the control's scroll bars the dark or the normal Explorer look.
        if (c.IsHandleCreated)
        { SetWindowTheme(c.Handle, Dark ? "DarkMode_Explorer" : "Explorer", null); }
    }
}
