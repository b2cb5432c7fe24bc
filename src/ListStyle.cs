namespace Pelravia;

/// <summary>
/// The conversation list's drawing settings. src/code_files/MainForm.cs names this class with
/// `using static`; nothing there uses a member of it yet, so it holds none.
/// </summary>
internal static class ListStyle
{
}
