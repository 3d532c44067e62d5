/*
 * Tracks a 60-day trial per Windows user by keeping one encrypted record in two places, a file
 * under local application data and a binary registry value, and then lays any signed license over
 * the result. Initialize serializes access across processes with a named mutex and asks
 * TrialRepository.Open to read both copies, reconcile them, judge them through
 * TrialPolicy.Evaluate and write the merged record back to both places. The status then goes
 * through LicenseCore.Apply. The final status is cached in a static field for Description.
 * Startup, assertion and import each call Initialize again, so every check also moves the stored
 * last-seen time forward.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
 
// PELNELIN Кроење Lite — демо-политика.
namespace JalnoLin {
    /// <summary>
    /// Id is only carried through the round trip, but Decode rejects a record whose Id does not
    /// parse as a GUID.
    /// </summary>
    internal sealed class TrialRecord { public DateTime Started, LastSeen; public string Id; }
    public sealed class TrialStatus { public bool IsLicensed { get; internal set; } public bool IsPerpetual { get; internal set; } public string Company { get; internal set; } public DateTime StartedUtc { get; internal set; } public DateTime ExpiresUtc { get; internal set; } public int RemainingDays { get; internal set; } public bool Expired { get; internal set; } }
    internal static class TrialPolicy {
        /// <summary>
        /// The clock counts as rolled back when now plus 5 minutes is still earlier than the
        /// last-seen or start time, and that case throws. Example: started 10.5 days ago gives
        /// expires 49.5 days ahead, which Ceiling turns into 50 RemainingDays; after expiry the
        /// negative span clamps to 0, and Expired is already true at the exact expiry instant.
        /// </summary>
        internal static TrialStatus Evaluate(DateTime started, DateTime last, DateTime now) {
            const int days = 60; const int graceMinutes = 5;
            if (now.AddMinutes(graceMinutes) < last || now.AddMinutes(graceMinutes) < started) throw new InvalidOperationException("Датумот на компјутерот е вратен наназад. Поставете точен датум и повторно стартувајте.");
            DateTime expires = started.AddDays(days);
            return new TrialStatus { StartedUtc = started, ExpiresUtc = expires, Expired = now >= expires, RemainingDays = Math.Max(0, (int)Math.Ceiling((expires - now).TotalDays)) };
        }
    }
    internal sealed class TrialRepository {
        /// <summary>
        /// Extra DPAPI entropy; the same bytes are needed to unprotect, so changing them makes
        /// every stored record undecodable, which Open then treats as corrupt.
        /// </summary>
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("PELNELIN.KroenjeLite.Demo.v1.2026");
        private readonly string file, registryPath;
        private readonly Func<DateTime> clock;
        internal TrialRepository(string filePath, string registryKey, Func<DateTime> utcClock) { file = filePath; registryPath = registryKey; clock = utcClock; }
        /// <summary>
        /// Format is "1|startTicks|lastSeenTicks|id", protected with CurrentUser scope so only the
        /// same Windows user can decrypt it.
        /// </summary>
        private byte[] Encode(TrialRecord r) { return ProtectedData.Protect(Encoding.UTF8.GetBytes("1|" + r.Started.Ticks + "|" + r.LastSeen.Ticks + "|" + r.Id), entropy, DataProtectionScope.CurrentUser); }
        private TrialRecord Decode(byte[] data) {
            string[] p = Encoding.UTF8.GetString(ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser)).Split('|');
            Guid guid; long started, last;
            // Rejects a wrong field count, a version other than "1", non-numeric ticks or a
            // non-GUID id; Unprotect itself throws on altered bytes, and Open catches both cases.
            if (p.Length != 4 || p[0] != "1" || !long.TryParse(p[1], out started) || !long.TryParse(p[2], out last) || !Guid.TryParse(p[3], out guid)) throw new InvalidDataException();
            var r = new TrialRecord { Started = new DateTime(started, DateTimeKind.Utc), LastSeen = new DateTime(last, DateTimeKind.Utc), Id = p[3] };
            if (r.LastSeen < r.Started) throw new InvalidDataException();
            return r;
        }
        internal TrialStatus Open() {
            // corrupt records that at least one copy existed but could not be read.
            TrialRecord fileRecord = null, registryRecord = null; bool corrupt = false;
            if (File.Exists(file)) {
                try { fileRecord = Decode(File.ReadAllBytes(file)); } catch { corrupt = true; }
            }
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryPath)) {
                if (key != null && key.GetValue("TrialState") != null) {
                    try { registryRecord = Decode((byte[])key.GetValue("TrialState")); } catch { corrupt = true; }
                }
            }
            DateTime now = clock(); TrialRecord record;
            if (fileRecord == null && registryRecord == null) {
                // A copy that exists but is unreadable, with nothing readable beside it, is
                // refused rather than treated as a first run, so damaged data never starts a new
                // period.
                if (corrupt) throw new InvalidOperationException("Податоците за демо-периодот се оштетени. Повторната инсталација не го обновува демо-периодот.");
                record = new TrialRecord { Started = now, LastSeen = now, Id = Guid.NewGuid().ToString("D") };
            } else {
                // Merge rule: the earliest Started (with its Id) wins and the latest LastSeen
                // wins. Example: file started on day 10 and registry on day 3 gives day 3 and the
                // registry Id, with the later of the two last-seen times.
                record = fileRecord ?? registryRecord;
                if (registryRecord != null && registryRecord.Started < record.Started) record = new TrialRecord { Started = registryRecord.Started, LastSeen = record.LastSeen > registryRecord.LastSeen ? record.LastSeen : registryRecord.LastSeen, Id = registryRecord.Id };
                else if (registryRecord != null && registryRecord.LastSeen > record.LastSeen) record.LastSeen = registryRecord.LastSeen;
                if (fileRecord != null && fileRecord.LastSeen > record.LastSeen) record.LastSeen = fileRecord.LastSeen;
            }
            // Evaluated before LastSeen is advanced, so the rollback check compares against the
            // previous run's time.
            TrialStatus result = TrialPolicy.Evaluate(record.Started, record.LastSeen, now);
            // LastSeen only ever moves forward.
            if (now > record.LastSeen) record.LastSeen = now;
            byte[] encoded = Encode(record);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The file is written to a uniquely named temp file and then swapped in whole; the
            // same encoded bytes go to the registry, so both copies end up identical.
            string temp = file + ".tmp-" + Guid.NewGuid().ToString("N"); File.WriteAllBytes(temp, encoded);
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryPath)) key.SetValue("TrialState", encoded, Microsoft.Win32.RegistryValueKind.Binary);
            return result;
        }
    }
    public static class Demo {
        private static TrialStatus last;
        /// <summary>
        /// Folder for the user's working data, separate from the License folder that holds
        /// trial.dat and the activation file.
        /// </summary>
        public static string DataDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELNELINKroenjeLite", "Data"); } }
        public static TrialStatus Initialize() {
            // The "Local\" prefix scopes the mutex to the current logon session.
            using (var mutex = new Mutex(false, "Local\\PELNELINKroenjeLiteDemoV1")) {
                bool locked = false;
                // Waits up to 10 seconds. An AbandonedMutexException still grants ownership, so it
                // counts as locked. The mutex is released only if it was acquired.
                try { try { locked = mutex.WaitOne(10000); } catch (AbandonedMutexException) { locked = true; } if (!locked) throw new InvalidOperationException("Демо-податоците се користат од друг процес. Обидете се повторно."); var repo = new TrialRepository(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELNELINKroenjeLite", "License", "trial.dat"), @"Software\PELNELIN\KroenjeLite", () => DateTime.UtcNow); last = repo.Open(); last = LicenseCore.Apply(last); return last; } finally { if (locked) mutex.ReleaseMutex(); }
            }
        }
        public static void AssertActive() {
            TrialStatus trial = Initialize();
            // After Apply a licensed status always has Expired false, so this throws only for an
            // expired trial with no valid license.
            if (trial.Expired) throw new InvalidOperationException("Демо-периодот од 60 дена е истечен (" + trial.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + "). Вашите проекти остануваат зачувани.");
        }
        public static string Description {
            get {
                // Uses the cached status and calls Initialize only when nothing has been cached
                // yet.
                TrialStatus trial = last ?? Initialize();
                return trial.IsLicensed ? "Регистрирано: " + trial.Company + (trial.IsPerpetual ? " — без рок" : " — до " + trial.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy")) : "Демо: " + trial.RemainingDays + " дена — до " + trial.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy");
            }
        }
        public static string LoadText(string name) {
            // Resources are looked up as "JalnoLin." plus the name; a missing one throws
            // FileNotFoundException.
            using (Stream stream = typeof(Demo).Assembly.GetManifestResourceStream("JalnoLin." + name)) {
                if (stream == null) throw new FileNotFoundException("Недостига вграден програмски модул: " + name);
                using (var reader = new StreamReader(stream, Encoding.UTF8, true)) return reader.ReadToEnd();
            }
        }
        public static string DeviceCode { get { return LicenseCore.DeviceCode; } }
        public static string RegistrationProblem { get { return LicenseCore.Problem; } }
        public static void ImportLicense(string text) {
            // Validation throws before anything is written, so a bad key leaves any existing
            // license file untouched.
            LicenseCodec.Validate(text, LicenseCore.PublicXml, DeviceCode, DateTime.UtcNow);
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseCore.FilePath));
            string temp = LicenseCore.FilePath + ".tmp"; File.WriteAllText(temp, text.Trim(), Encoding.UTF8);
            if (File.Exists(LicenseCore.FilePath)) File.Replace(temp, LicenseCore.FilePath, null); else File.Move(temp, LicenseCore.FilePath);
            // Re-runs Initialize so the cached status and Problem reflect the new license.
            Initialize();
        }
        /// <summary>
        /// Returns true at once when not expired; otherwise shows the modal registration dialog and
        /// re-checks after it closes.
        /// </summary>
        public static bool EnsureStartup() { TrialStatus trial = Initialize(); if (!trial.Expired) return true; ShowRegistration(); return !Initialize().Expired; }
        public static void ShowRegistration() { using (var window = new RegistrationWindow()) window.ShowDialog(); }
    }
}
