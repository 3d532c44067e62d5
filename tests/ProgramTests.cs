/*
 * Runs the built program in a fresh HOME to check what a first start writes, then tests
 * TrialPolicy.Evaluate's day arithmetic and clock check, and TrialRepository with an injected
 * clock. The repository keeps two copies of the trial start, a file and a TrialState registry
 * value, and the tests delete, replace or damage one copy to see which start wins and when a fresh
 * trial is refused. Each repository test uses its own registry subkey and HOME.
 */
using System;
using System.IO;
using JalnoLin;
using Microsoft.Win32;
using Xunit;

public class ProgramTests {
    [Fact]
    public void FirstStartBeginsTheTrialAndHandsTheScriptOn() {
        string home = Built.NewHome();
        // An empty argument list must still exit with 0.
        Assert.Equal(0, Built.Run("PELNELIN Kroenje Lite.exe", home, ""));
        string data = Built.LocalData(home);
        Assert.True(File.Exists(Path.Combine(data, "License", "trial.dat")));
        // Mono stores the CurrentUser hive as XML under HOME/.mono/registry with lower-cased key
        // names, so the registry copy can be checked as a file.
        Assert.Contains("TrialState", File.ReadAllText(Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "pelnelin", "kroenjelite", "values.xml")));
        Assert.True(Directory.Exists(Path.Combine(data, "Data")));
        // No error log means the start-up path did not fail.
        Assert.False(File.Exists(Path.Combine(data, "Data", "PELNELIN-error.log")));
    }

    static readonly DateTime Start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void RemainingDaysRoundUpAndTheTrialEndsAtSixtyDays() {
        // After 58.5 days, 1.5 days remain and are rounded up to 2.
        TrialStatus status = TrialPolicy.Evaluate(Start, Start, Start.AddDays(58.5));
        Assert.Equal(2, status.RemainingDays); Assert.False(status.Expired);
        // At exactly 60 days nothing remains, the trial counts as expired, and ExpiresUtc is start
        // plus 60.
        status = TrialPolicy.Evaluate(Start, Start, Start.AddDays(60));
        Assert.Equal(0, status.RemainingDays); Assert.True(status.Expired); Assert.Equal(Start.AddDays(60), status.ExpiresUtc);
    }

    [Fact]
    public void AClockMoreThanFiveMinutesBehindIsRefused() {
        DateTime last = Start.AddDays(10);
        // The clock is compared with the last time seen: four minutes behind passes, six throws.
        Assert.False(TrialPolicy.Evaluate(Start, last, last.AddMinutes(-4)).Expired);
        Assert.Throws<InvalidOperationException>(() => TrialPolicy.Evaluate(Start, last, last.AddMinutes(-6)));
        // With no later visit the start time itself is the reference.
        Assert.Throws<InvalidOperationException>(() => TrialPolicy.Evaluate(Start, Start, Start.AddMinutes(-6)));
    }

    /// <summary>
    /// The lambda pins the repository's clock to now.
    /// </summary>
    static TrialRepository Repository(string file, string key, DateTime now) { return new TrialRepository(file, key, () => now); }
    /// <summary>
    /// A unique subkey keeps tests from sharing registry state.
    /// </summary>
    static string NewKey() { return @"Software\PELNELIN\Tests\" + Guid.NewGuid().ToString("N"); }

    [Fact]
    public void WithNoRecordATrialStartsAndBothCopiesAreWritten() {
        string file = Path.Combine(Built.NewHome(), "trial.dat"), key = NewKey();
        TrialStatus status = Repository(file, key, Start).Open();
        Assert.Equal(Start, status.StartedUtc); Assert.Equal(60, status.RemainingDays);
        Assert.True(File.Exists(file));
        using (RegistryKey copy = Registry.CurrentUser.OpenSubKey(key)) Assert.NotNull(copy.GetValue("TrialState"));
    }

    [Fact]
    public void TheEarliestStartOfTheTwoCopiesWins() {
        string file = Path.Combine(Built.NewHome(), "trial.dat"), key = NewKey();
        Repository(file, key, Start).Open();
        byte[] early; using (RegistryKey copy = Registry.CurrentUser.OpenSubKey(key)) early = (byte[])copy.GetValue("TrialState");
        File.Delete(file); Registry.CurrentUser.DeleteSubKeyTree(key);
        // With both copies gone, this open starts a new trial ten days later and writes both
        // copies.
        Repository(file, key, Start.AddDays(10)).Open();
        // Restoring the first registry value leaves the copies disagreeing: the file says day 10,
        // the registry the start.
        using (RegistryKey copy = Registry.CurrentUser.CreateSubKey(key)) copy.SetValue("TrialState", early, RegistryValueKind.Binary);
        Assert.Equal(Start, Repository(file, key, Start.AddDays(11)).Open().StartedUtc);
        // A later open still reports the earlier start.
        Assert.Equal(Start, Repository(file, key, Start.AddDays(12)).Open().StartedUtc);
    }

    [Fact]
    public void ACorruptCopyWithTheOtherMissingRefusesAFreshTrial() {
        string file = Path.Combine(Built.NewHome(), "trial.dat"), key = NewKey();
        Repository(file, key, Start).Open();
        // The file copy is damaged and the registry copy removed.
        File.WriteAllText(file, "damaged"); Registry.CurrentUser.DeleteSubKeyTree(key);
        Assert.Throws<InvalidOperationException>(() => Repository(file, key, Start.AddDays(1)).Open());
        // The refused open rewrote neither copy: the file is unchanged and the key was not
        // recreated.
        Assert.Equal("damaged", File.ReadAllText(file));
        Assert.Null(Registry.CurrentUser.OpenSubKey(key));
    }
}
