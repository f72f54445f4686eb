using System.Diagnostics;
using System.IO;
using Xunit;

namespace IxreVia.Tests;

// Runs the host example as it is started by hand, in a folder of its own, with console input and an
// optional .cfg, and gives back what it printed.
internal static class Host
{
    internal static string Run(string input, string cfg = null, string dir = null)
    {
        dir ??= Directory.CreateTempSubdirectory("ixrevia").FullName;
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "IxreVia.cfg"), cfg);
        }
        var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "IxreVia.Example.dll"))
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var process = Process.Start(start);
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120_000), "the host example did not finish");
        return output.Result + errors.Result;
    }

    // Each part appears in the output, after the one before.
    internal static void InOrder(string output, params string[] parts)
    {
        int at = 0;
        foreach (var part in parts)
        {
            int i = output.IndexOf(part, at, System.StringComparison.Ordinal);
            Assert.True(i >= 0, $"'{part}' is missing after position {at}:\n{output}");
            at = i + part.Length;
        }
    }
}
