using System;
using System.Diagnostics;
using System.IO;

/// <summary>Starts the built programs (copied beside the tests) as a user would, each with a HOME of its own.</summary>
internal static class Built {
    internal static string NewHome() { string home = Path.Combine(Environment.GetEnvironmentVariable("HOME"), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(home); return home; }
    internal static string LocalData(string home) { return Path.Combine(home, ".local", "share", "PELNELINKroenjeLite"); }
    internal static int Run(string program, string home, string arguments) {
        var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), arguments) { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home; start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        using (var process = Process.Start(start)) {
            if (!process.WaitForExit(30000)) { process.Kill(); throw new TimeoutException(program); }
            return process.ExitCode;
        }
    }
}
