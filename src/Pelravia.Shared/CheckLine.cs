namespace Pelravia.Shared;

/// <summary>
/// One configuration check: a code, a level, a title, the finding, and
/// optionally what the fix is called and where it goes.
/// </summary>
public sealed record CheckLine(
    string Code,
    CheckLevel Level,
    string Title,
    string Detail,
    string? FixLabel = null,
    string? FixUri = null);
