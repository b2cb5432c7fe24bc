using System.Runtime.CompilerServices;

namespace Pelravia.Tests;

/// <summary>Every test run keeps its settings in a folder of its own, away from the user's.</summary>
static class TestSetup
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "pelravia-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void UseTestFolder()
    {
        Directory.CreateDirectory(Dir);
        typeof(AppData).GetProperty(nameof(AppData.Dir))!.SetValue(null, Dir);
    }
}
