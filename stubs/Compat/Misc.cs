// Stand-in for small members .NET has and Mono's BCL and WinForms lack: CompressionLevel.SmallestSize (.NET 6+),
// FolderBrowserDialog.UseDescriptionForTitle and InitialDirectory (.NET Core 3.0+), nint.Zero and comparing an
// IntPtr with an int (C# 11 on .NET 7+, where nint is IntPtr).
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace Pelravia;

internal static class CompressionCompat
{
    extension(CompressionLevel)
    {
        /// <summary>Mono's deflate has no level beyond Optimal.</summary>
        public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
    }
}

internal static class FolderBrowserCompat
{
    sealed class Extra
    {
        public bool UseDescriptionForTitle;
        public string InitialDirectory = "";
    }

    static readonly ConditionalWeakTable<FolderBrowserDialog, Extra> extras = new();

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>Mono's dialog shows the description inside it either way.</summary>
        public bool UseDescriptionForTitle
        {
            get => extras.GetValue(dialog, _ => new()).UseDescriptionForTitle;
            set => extras.GetValue(dialog, _ => new()).UseDescriptionForTitle = value;
        }

        /// <summary>Mono's dialog opens at the selected path.</summary>
        public string InitialDirectory
        {
            get => extras.GetValue(dialog, _ => new()).InitialDirectory;
            set
            {
                extras.GetValue(dialog, _ => new()).InitialDirectory = value ?? "";
                if (!string.IsNullOrEmpty(value) && string.IsNullOrEmpty(dialog.SelectedPath))
                    dialog.SelectedPath = value;
            }
        }
    }
}

internal static class NativeIntCompat
{
    extension(nint)
    {
        public static nint Zero => 0;

        public static bool operator ==(nint left, int right) => (IntPtr)left == (IntPtr)right;

        public static bool operator !=(nint left, int right) => (IntPtr)left != (IntPtr)right;
    }
}
