using Microsoft.Win32;

namespace Pelravia;

/// <summary>Start with Windows: the current user's Run entry, which starts this copy of
/// Pelravia hidden in the tray (Program.Main reads --hidden).</summary>
static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "Pelravia";

    static string Command => "\"" + Application.ExecutablePath + "\" --hidden";

    /// <summary>Whether Windows starts this copy at sign-in. Setting it writes or removes the
    /// entry, and throws when the registry refuses.</summary>
    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) as string == Command;
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(Name, Command);
            else key.DeleteValue(Name, false);
        }
    }
}
