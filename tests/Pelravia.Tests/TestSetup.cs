using System.Runtime.CompilerServices;

// The tests share the process: its environment (the iPhone stand-in's address), the registry and the open forms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelravia.Tests;

/// <summary>Every test run keeps its settings in a folder of its own, away from the user's.</summary>
static class TestSetup
{
    /// <summary>
    /// A new GUID gives each run its own folder.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "pelravia-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs once when the test assembly loads, before any test can read AppData.Dir.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTestFolder()
    {
        Directory.CreateDirectory(Dir);
        typeof(AppData).GetProperty(nameof(AppData.Dir))!.SetValue(null, Dir);
    }
}
