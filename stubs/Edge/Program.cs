// Stand-in for Microsoft Edge (msedge.exe) as Exporter.SavePdfAsync runs it (--headless ... --print-to-pdf=<pdf> <file URL>):
// hands the arguments on to Debian's chromium, headless and without its sandbox, and answers with chromium's exit code.

using System.Diagnostics;

namespace Pelravia.Edge;

internal static class Program
{
    private static int Main(string[] args)
    {
        var arguments = new List<string> { "--headless", "--no-sandbox" };
        arguments.AddRange(args.Where(a => a != "--headless"));
        // Mono hands on Arguments, not ArgumentList: each one quoted.
        var start = new ProcessStartInfo("/usr/bin/chromium", string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
        };
        using var chromium = Process.Start(start)!;
        chromium.WaitForExit();
        return chromium.ExitCode;
    }
}
