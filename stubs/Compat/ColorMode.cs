// Stand-in for Application.SetColorMode and SystemColorMode (.NET 9+), which Mono's WinForms lacks. Mono draws
// its own controls in one scheme only and has no dark mode to switch on: the program's Theme colours them.
namespace Pelravia;

internal enum SystemColorMode
{
    Classic,
    System,
    Dark,
}

internal static class ColorModeCompat
{
    extension(Application)
    {
        public static void SetColorMode(SystemColorMode mode)
        {
        }
    }
}
