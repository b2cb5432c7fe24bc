// Stand-in for Windows' shell open (Process.Start with UseShellExecute on a URL or a file): Mono 6.8 finds xdg-open
// but gives up before running it (w32process-unix.c), so the start fails with "Cannot find the specified file" for a
// URL and "Access denied" for a file. This hands the target to xdg-open itself. Also stands in for
// "explorer.exe /select,<file>", which has no counterpart here: the file's folder is opened.
using System.Diagnostics;

namespace Pelravia;

internal static class ShellCompat
{
    /// <summary>Opens a URL or a file with what the desktop has for it.</summary>
    public static void Open(string target) =>
        Process.Start(new ProcessStartInfo("xdg-open", "'" + target.Replace("'", @"'\''") + "'") { UseShellExecute = false })?.Dispose();

    /// <summary>Shows a file in its folder.</summary>
    public static void Show(string file) => Open(Path.GetDirectoryName(Path.GetFullPath(file))!);
}
