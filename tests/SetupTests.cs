extern alias setup;
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;
using SetupCore = setup::SetupCore;

public class SetupTests {
    /// <summary>
    /// The files Install must place and Cleanup deletes by name.
    /// </summary>
    static readonly string[] Installed = { "PELNELIN Kroenje Lite.exe", "logo.png", "logo.ico", "UPATSTVO.txt", "Uninstall.exe" };

    [Fact]
    public void VerifyWritesThePassLine() {
        string home = Built.NewHome(), report = Path.Combine(home, "report.txt");
        Assert.Equal(0, Built.Run("Setup.exe", home, "/verify \"" + report + "\""));
        // The report may begin with a byte order mark, which is trimmed before the check.
        Assert.StartsWith("PASS:", File.ReadAllText(report).TrimStart('\uFEFF'));
    }

    [Fact]
    public void InstallFillsTheAppFolderMakesTheLinksAndTheUninstallKey() {
        // Install runs in the test process, under its own HOME, and must leave a fresh unlicensed
        // trial of 60 days.
        var status = SetupCore.Install();
        Assert.False(status.Expired); Assert.False(status.IsLicensed); Assert.Equal(60, status.RemainingDays);
        foreach (string name in Installed) Assert.True(File.Exists(Path.Combine(SetupCore.AppDir, name)), name);
        // The link's text shows it targets the installed program.
        Assert.Contains("Target=" + Path.Combine(SetupCore.AppDir, "PELNELIN Kroenje Lite.exe"), File.ReadAllText(SetupCore.DesktopLink));
        Assert.True(File.Exists(Path.Combine(SetupCore.StartDir, "PELNELIN Кроење Lite.lnk")));
        Assert.Contains("Arguments=/uninstall", File.ReadAllText(Path.Combine(SetupCore.StartDir, "Деинсталирај.lnk")));
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SetupCore.UninstallKey)) Assert.EndsWith("/uninstall", (string)key.GetValue("UninstallString"));
    }

    [Fact]
    public void CleanupDeletesTheListedFilesOfTheAppFolderOnly() {
        string home = Built.NewHome(), app = Path.Combine(Built.LocalData(home), "App"), other = Path.Combine(home, "Other");
        // The same files go into the app folder and into an unrelated folder.
        foreach (string folder in new[] { app, other }) { Directory.CreateDirectory(folder); foreach (string name in Installed) File.WriteAllText(Path.Combine(folder, name), name); }
        File.WriteAllText(Path.Combine(app, "notes.txt"), "kept");
        // Cleanup.exe is started with no arguments only to obtain the id of a process that has
        // ended; its exit code is not checked.
        int ended; using (Process process = Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cleanup.exe"))) { process.WaitForExit(); ended = process.Id; }
        // Given a folder other than the app folder, Cleanup exits with 0 and leaves both sets of
        // files in place.
        Assert.Equal(0, Built.Run("Cleanup.exe", home, ended + " \"" + other + "\""));
        foreach (string name in Installed) { Assert.True(File.Exists(Path.Combine(other, name))); Assert.True(File.Exists(Path.Combine(app, name))); }
        Assert.Equal(0, Built.Run("Cleanup.exe", home, ended + " \"" + app + "\""));
        foreach (string name in Installed) Assert.False(File.Exists(Path.Combine(app, name)), name);
        // Files not on the list survive in the app folder.
        Assert.True(File.Exists(Path.Combine(app, "notes.txt")));
    }

    [Fact]
    public void CleanupWaitsUntilTheProcessHasEnded() {
        string home = Built.NewHome(), app = Path.Combine(Built.LocalData(home), "App");
        Directory.CreateDirectory(app); File.WriteAllText(Path.Combine(app, "logo.png"), "");
        // sleep keeps a real process alive for two seconds, so Cleanup must wait for it before
        // returning.
        using (Process running = Process.Start("sleep", "2")) {
            Assert.Equal(0, Built.Run("Cleanup.exe", home, running.Id + " \"" + app + "\""));
            Assert.True(running.HasExited);
        }
        // With logo.png its only file, the app folder itself is gone afterwards.
        Assert.False(Directory.Exists(app));
    }
}
