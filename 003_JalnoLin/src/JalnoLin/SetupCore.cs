/*
 * Keeps a per-user install of the application together with its trial and registration state. Demo
 * takes a named mutex, has TrialRepository load and update the trial record, then has LicenseCore
 * replace that result with a licensed status when the activation file passes LicenseCodec's
 * RSA/SHA-256 signature check. SetupCore checks system prerequisites, verifies the embedded zip
 * against a fixed SHA-256 table, extracts it into AppDir, starts the trial, creates shortcuts and
 * registers an uninstall entry under HKCU. Uninstall removes the shortcuts and that entry, then
 * starts a helper copied to the temp folder, passing it this process id and AppDir.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JalnoLin {
    public static class Demo {
        /// <summary>
        /// Holds the status from the latest Initialize call; Description reuses it and calls
        /// Initialize only while it is still null.
        /// </summary>
        static TrialStatus last;
        public static string DataDirectory { get {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELNELINKroenjeLite", "Data");
        } }
        public static TrialStatus Initialize() {
            // The Local\ mutex is shared by processes in the same session, so only one of them
            // reads and rewrites the trial file and registry copy at a time.
            using (var mutex = new System.Threading.Mutex(false, @"Local\PELNELINKroenjeLiteDemoV1")) {
                bool owned = false;
                // An abandoned mutex still hands over ownership, so it counts as owned; if
                // ownership is not gained within 10 seconds the call throws rather than touching
                // the trial data without the lock.
                try { try { owned = mutex.WaitOne(10000); } catch (System.Threading.AbandonedMutexException) { owned = true; } if (!owned) throw new InvalidOperationException("Демо-податоците се користат од друг процес. Обидете се повторно.");
                // The trial record is opened and its last-seen time saved first. Apply then
                // substitutes a licensed status only when a valid activation file exists, and
                // otherwise returns the trial status unchanged.
                last = new TrialRepository(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELNELINKroenjeLite", "License", "trial.dat"), @"Software\PELNELIN\KroenjeLite", () => DateTime.UtcNow).Open(); last = LicenseCore.Apply(last); return last; } finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Calls Initialize each time, so every check also advances the stored last-seen time and
        /// picks up a license imported since the last call.
        /// </summary>
        public static void AssertActive() { var s = Initialize(); if (s.Expired) throw new InvalidOperationException("Демо-периодот од 60 дена е истечен (" + s.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + "). Вашите проекти остануваат зачувани."); }
        /// <summary>
        /// A perpetual license sets ExpiresUtc to DateTime.MaxValue, so IsPerpetual selects the
        /// text without a date instead of formatting that value.
        /// </summary>
        public static string Description { get { var s = last ?? Initialize(); return s.IsLicensed ? ("Регистрирано: " + s.Company + (s.IsPerpetual ? " — без рок" : " — до " + s.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy"))) : ("Демо: " + s.RemainingDays + " дена — до " + s.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy")); } }
        public static string LoadText(string name) {
            // The resource name is "JalnoLin." plus the given name; the reader follows a
            // byte-order mark if one is present and otherwise decodes UTF-8.
            using (var src = typeof(Demo).Assembly.GetManifestResourceStream("JalnoLin." + name)) {
                if (src == null) throw new FileNotFoundException("Недостига вграден програмски модул: " + name);
                using (var reader = new StreamReader(src, Encoding.UTF8, true)) return reader.ReadToEnd();
            }
        }
        public static string DeviceCode { get { return LicenseCore.DeviceCode; } }
        public static string RegistrationProblem { get { return LicenseCore.Problem; } }
        public static void ImportLicense(string text) {
            // Validation runs before any disk write, so a rejected key throws and leaves the
            // current activation file untouched.
            LicenseCodec.Validate(text, LicenseCore.PublicXml, DeviceCode, DateTime.UtcNow);
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseCore.FilePath));
            var tmp = LicenseCore.FilePath + ".tmp"; File.WriteAllText(tmp, text.Trim(), Encoding.UTF8);
            // The text is first written to a .tmp file and then swapped in, so a partial write
            // never replaces the activation file. File.Replace requires an existing target, which
            // is why a first import uses Move.
            if (File.Exists(LicenseCore.FilePath)) File.Replace(tmp, LicenseCore.FilePath, null); else File.Move(tmp, LicenseCore.FilePath);
            // Re-running Initialize refreshes the cached status, so Description shows the new
            // registration.
            Initialize();
        }
    }
    /// <summary>
    /// A null ExpiresUtc means the license has no end date.
    /// </summary>
    sealed class SignedLicense { internal string Company; internal DateTime IssuedUtc; internal DateTime? ExpiresUtc; }
    static class LicenseCodec {
        /// <summary>
        /// Trims and upper-cases before matching, so " astl-00ab-…" becomes "ASTL-00AB-…"; the
        /// result must be "ASTL-" followed by four groups of four hex digits.
        /// </summary>
        internal static string NormalizeDevice(string device) {
            var normalized = (device ?? "").Trim().ToUpperInvariant();
            if (!System.Text.RegularExpressions.Regex.IsMatch(normalized, @"^ASTL-(?:[0-9A-F]{4}-){3}[0-9A-F]{4}$")) throw new InvalidOperationException("Невалидна шифра на компјутерот.");
            return normalized;
        }
        /// <summary>
        /// Rejects a company name that is empty after trimming, longer than 120 characters, or
        /// contains CR, LF or '|'. Builds a payload of format tag, device code, issue ticks, expiry
        /// ticks ("0" when there is none) and the Base64 company name, then returns tag, Base64
        /// payload and Base64 signature joined by '.'. Since '.' is not in the Base64 alphabet,
        /// Validate's split yields exactly three parts.
        /// </summary>
        internal static string Sign(string privateXml, string device, string company, DateTime? expires, DateTime now) {
            device = NormalizeDevice(device); company = (company ?? "").Trim();
            if (company.Length < 1 || company.Length > 120 || System.Text.RegularExpressions.Regex.IsMatch(company, @"[\r\n|]")) throw new InvalidOperationException("Внесете име на фирмата (до 120 знаци).");
            if (expires.HasValue && expires.Value <= now) throw new InvalidOperationException("Рокот мора да е во иднина.");
            var payload = "ASTKL1|" + device + "|" + now.Ticks + "|" + (expires.HasValue ? expires.Value.Ticks.ToString() : "0") + "|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(company));
            var bytes = Encoding.UTF8.GetBytes(payload);
            using (var rsa = new RSACryptoServiceProvider(2048)) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(privateXml);
                return "ASTKL1." + Convert.ToBase64String(bytes) + "." + Convert.ToBase64String(rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))); }
        }
        /// <summary>
        /// Checks run in this order: a 16000-character cap, the three-part shape, Base64 decoding,
        /// the signature over the raw payload bytes, and only then parsing of the payload fields.
        /// </summary>
        internal static SignedLicense Validate(string text, string publicXml, string device, DateTime now) {
            text = (text ?? "").Trim();
            if (text.Length > 16000) throw new InvalidOperationException("Невалиден регистрациски клуч.");
            var parts = text.Split('.'); if (parts.Length != 3 || parts[0] != "ASTKL1") throw new InvalidOperationException("Клучот не е за PELNELIN Кроење Lite.");
            // Every Base64 decoding failure in either part is reported with the same message.
            byte[] bytes, sig; try { bytes = Convert.FromBase64String(parts[1]); sig = Convert.FromBase64String(parts[2]); } catch { throw new InvalidOperationException("Клучот е нецелосен или оштетен."); }
            using (var rsa = new RSACryptoServiceProvider(2048)) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicXml);
                if (!rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), sig)) throw new InvalidOperationException("Регистрацискиот потпис не е исправен."); }
            var fields = Encoding.UTF8.GetString(bytes).Split('|'); long issued, exp;
            // The device field must equal the current device code after normalization, so a key
            // signed for one machine fails on any machine whose code differs.
            if (fields.Length != 5 || fields[0] != "ASTKL1" || fields[1] != NormalizeDevice(device) || !long.TryParse(fields[2], out issued) || !long.TryParse(fields[3], out exp))
                throw new InvalidOperationException("Клучот не одговара на овој компјутер.");
            // An expiry of 0 ticks is read as no expiry, matching what Sign writes for a null
            // date.
            var issuedUtc = new DateTime(issued, DateTimeKind.Utc); DateTime? expires = exp == 0 ? (DateTime?)null : new DateTime(exp, DateTimeKind.Utc);
            var company = Encoding.UTF8.GetString(Convert.FromBase64String(fields[4]));
            // Allows five minutes of clock skew. With an issue time of 12:00 UTC, a clock at 11:56
            // passes because 12:01 is not earlier than 12:00, while a clock at 11:54 fails because
            // 11:59 is.
            if (now.AddMinutes(5) < issuedUtc) throw new InvalidOperationException("Проверете го датумот на компјутерот.");
            if (expires.HasValue && (expires <= issuedUtc || now >= expires.Value)) throw new InvalidOperationException("Регистрацискиот клуч е истечен.");
            return new SignedLicense { Company = company, IssuedUtc = issuedUtc, ExpiresUtc = expires };
        }
    }
    static class LicenseCore {
        /// <summary>
        /// Reads the embedded public key again on each access; nothing is cached.
        /// </summary>
        internal static string PublicXml { get {
            using (var src = typeof(Demo).Assembly.GetManifestResourceStream("JalnoLin.license-public.xml")) {
                if (src == null) throw new InvalidOperationException("Недостига јавниот регистрациски клуч.");
                using (var reader = new StreamReader(src, Encoding.UTF8, true)) return reader.ReadToEnd();
            }
        } }
        internal static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELNELINKroenjeLite", "License", "activation.astlic"); } }
        /// <summary>
        /// Reads MachineGuid and falls back to the machine name when the read throws or yields an
        /// empty value. The first 16 uppercase hex characters of a prefixed SHA-256 hash are split
        /// into four groups of four, so the result always fits NormalizeDevice's pattern.
        /// </summary>
        internal static string DeviceCode { get {
            string guid = ""; try { using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) guid = Convert.ToString(key.GetValue("MachineGuid", "")); } catch { }
            if (string.IsNullOrEmpty(guid)) guid = Environment.MachineName;
            string hex; using (var sha = SHA256.Create()) hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("PELNELIN-KROENJE-LITE-2026-v1|" + guid))).Replace("-", "").Substring(0, 16);
            return "ASTL-" + hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
        } }
        /// <summary>
        /// Holds the message of the last failed license check. Apply clears it on each call, so it
        /// is empty when no file exists or the file is valid.
        /// </summary>
        internal static string Problem = "";
        internal static TrialStatus Apply(TrialStatus trial) {
            Problem = ""; if (!File.Exists(FilePath)) return trial;
            try { var lic = LicenseCodec.Validate(File.ReadAllText(FilePath, Encoding.UTF8), PublicXml, DeviceCode, DateTime.UtcNow);
                // The trial start date is kept. Expired can be fixed at false because Validate
                // throws for an expired key. RemainingDays rounds up, so 2.1 days left gives 3,
                // and it is int.MaxValue when there is no expiry.
                return new TrialStatus { StartedUtc = trial.StartedUtc, ExpiresUtc = lic.ExpiresUtc ?? DateTime.MaxValue, Expired = false,
                    RemainingDays = lic.ExpiresUtc.HasValue ? (int)Math.Ceiling((lic.ExpiresUtc.Value - DateTime.UtcNow).TotalDays) : int.MaxValue,
                    IsLicensed = true, Company = lic.Company, IsPerpetual = !lic.ExpiresUtc.HasValue };
            } catch (Exception ex) { Problem = ex.Message; return trial; }
        }
    }
}

static class SetupCore {
    /// <summary>
    /// The Data and License folders sit beside App under Root, so removing AppDir leaves projects
    /// and trial state in place.
    /// </summary>
    internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELNELINKroenjeLite");
    internal static readonly string AppDir = Path.Combine(Root, "App");
    internal static readonly string StartDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PELNELIN Kroenje Lite");
    internal static readonly string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PELNELINKroenjeLite";
    internal static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PELNELIN Кроење Lite.lnk"); } }
    /// <summary>
    /// The table both lists the only allowed entry names (matched without regard to case) and gives
    /// their expected hashes. The hash comparison is ordinal, so values must be uppercase hex
    /// without separators, as BitConverter produces after the dashes are removed.
    /// </summary>
    internal static readonly Dictionary<string, string> Hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        {"PELNELIN Kroenje Lite.exe","1EA0425BCC51D9126BA401C2463215A34536BB19A2F191DB2B6D3C88DA678915"},{"logo.png","85247429377FD011DDE7EC0B114EA9D3565083A67FBBDA9514E1172ED02DC03E"},{"logo.ico","C363C4FA970BAAB7ECD855089241002441FBF442F754F65C33D25FFBCC8F9F73"},{"UPATSTVO.txt","5845809526B3758DBE38FA2127AABC1DCA934A1C75F3E7CE4D48F83F87D5A0AC"}};
    /// <summary>
    /// Each entry must be listed, appear once and declare at most 50,000,000 bytes, and its SHA-256
    /// must match. The final count check catches listed files that are absent: if one of the four
    /// is missing, seen holds 3 against 4 and the method throws.
    /// </summary>
    internal static void VerifyPayload() {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalnoLin.Payload.zip")) using (var archive = new ZipArchive(src, ZipArchiveMode.Read)) {
            foreach (var e in archive.Entries) {
                if (!Hashes.ContainsKey(e.FullName) || !seen.Add(e.FullName) || e.Length > 50000000L) throw new InvalidDataException("Невалиден инсталациски пакет.");
                using (var stream = e.Open()) using (var sha = SHA256.Create()) { var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); if (hash != Hashes[e.FullName]) throw new InvalidDataException("Оштетен фајл: " + e.FullName); }
            }
        }
        if (seen.Count != Hashes.Count) throw new InvalidDataException("Нецелосен инсталациски пакет.");
    }
    internal static void Extract(string destination) {
        // The full archive is verified before any file is written. The resource is then opened a
        // second time because the first pass consumed its stream.
        VerifyPayload(); Directory.CreateDirectory(destination);
        // The trailing separator stops a sibling path such as "…\AppX" from passing the prefix
        // test meant for "…\App".
        string full = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalnoLin.Payload.zip")) using (var archive = new ZipArchive(src, ZipArchiveMode.Read)) {
            foreach (var e in archive.Entries) {
                string target = Path.GetFullPath(Path.Combine(destination, e.FullName));
                // Every target must resolve inside the destination and carry a listed name.
                // File.Create then overwrites any earlier copy.
                if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase) || !Hashes.ContainsKey(e.FullName)) throw new InvalidDataException();
                using (var input = e.Open()) using (var output = File.Create(target)) input.CopyTo(output);
            }
        }
    }
    /// <summary>
    /// Writes a .lnk through the shell-link COM object, always using AppDir as working directory
    /// and logo.ico as icon. The finally block releases the COM object even when Save throws.
    /// </summary>
    static void Shortcut(string path, string target, string arguments) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        object shell = new ShellLinkObject();
        try { IShellLinkW link = (IShellLinkW)shell;
        link.SetPath(target); link.SetArguments(arguments); link.SetWorkingDirectory(AppDir); link.SetIconLocation(Path.Combine(AppDir, "logo.ico"), 0); link.SetDescription("PELNELIN Кроење Lite");
        ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Save(path, true); } finally { Marshal.FinalReleaseComObject(shell); }
    }
    internal static JalnoLin.TrialStatus Install() {
        // Prerequisites are checked before anything is written: a missing key or a Release value
        // below 528040 stops installation.
        using (var net = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            if (net == null || Convert.ToInt32(net.GetValue("Release", 0)) < 528040) throw new InvalidOperationException("Потребен е Microsoft .NET Framework 4.8 или понов.");
        using (var ps = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine")) {
            Version version; if (ps == null || !Version.TryParse(Convert.ToString(ps.GetValue("PowerShellVersion", "")), out version) || version < new Version(5, 1)) throw new InvalidOperationException("Потребен е Windows PowerShell 5.1.");
        }
        string appExe = Path.Combine(AppDir, "PELNELIN Kroenje Lite.exe");
        // Only an instance running from the install path blocks, since its executable would be
        // locked during extraction. Processes whose module path can't be read raise Win32Exception
        // and are skipped. The InvalidOperationException is not caught by that handler, so it
        // propagates.
        foreach (var p in Process.GetProcessesByName("PELNELIN Kroenje Lite")) try { if (string.Equals(p.MainModule.FileName, appExe, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Затворете ја инсталираната PELNELIN Кроење Lite, па обидете се повторно."); } catch (Win32Exception) { }
        // The running installer copies itself as Uninstall.exe, so the same program later serves
        // the /uninstall shortcut and registry entry.
        Extract(AppDir); string uninstall = Path.Combine(AppDir, "Uninstall.exe"); File.Copy(Application.ExecutablePath, uninstall, true);
        // Runs after extraction but before shortcuts and the registry entry. A trial-data error
        // here, such as corrupt state, a clock set back or a mutex timeout, leaves the extracted
        // files but creates no entry points.
        var status = JalnoLin.Demo.Initialize();
        Shortcut(DesktopLink, appExe, ""); Shortcut(Path.Combine(StartDir, "PELNELIN Кроење Lite.lnk"), appExe, "");
        Shortcut(Path.Combine(StartDir, "Деинсталирај.lnk"), uninstall, "/uninstall");
        // The entry is written under HKCU, so the app is listed for the current user without
        // machine-wide registry writes. NoModify and NoRepair are DWORD 1.
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKey)) {
            key.SetValue("DisplayName", "PELNELIN Кроење Lite — демо 60 дена"); key.SetValue("DisplayVersion", "1.1.0"); key.SetValue("Publisher", "PELNELIN");
            key.SetValue("InstallLocation", AppDir); key.SetValue("DisplayIcon", Path.Combine(AppDir, "logo.ico"));
            key.SetValue("UninstallString", "\"" + uninstall + "\" /uninstall"); key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord); key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        }
        return status;
    }
    internal static void Uninstall() {
        if (MessageBox.Show("Да се отстрани PELNELIN Кроење Lite?\n\nВашите проекти и евиденцијата за демо-периодот ќе останат зачувани.", "Деинсталација", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        string current = Path.GetFullPath(Application.ExecutablePath), expected = Path.GetFullPath(Path.Combine(AppDir, "Uninstall.exe"));
        // Runs only as AppDir\Uninstall.exe, so the path handed to the cleanup helper is the
        // folder this process was launched from.
        if (!string.Equals(current, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Користете ја деинсталацијата од Windows Settings / Apps.");
        foreach (var p in Process.GetProcessesByName("PELNELIN Kroenje Lite")) try { if (string.Equals(p.MainModule.FileName, Path.Combine(AppDir, "PELNELIN Kroenje Lite.exe"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Прво затворете ја PELNELIN Кроење Lite."); } catch (Win32Exception) { }
        if (File.Exists(DesktopLink)) File.Delete(DesktopLink);
        foreach (var name in new[] { "PELNELIN Кроење Lite.lnk", "Деинсталирај.lnk" }) { string p = Path.Combine(StartDir, name); if (File.Exists(p)) File.Delete(p); }
        // The Start menu folder is deleted only when nothing else remains in it.
        if (Directory.Exists(StartDir) && Directory.GetFileSystemEntries(StartDir).Length == 0) Directory.Delete(StartDir);
        // Passing false means a missing key does not throw.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        // A fresh GUID in the name keeps each run's helper copy from colliding with an earlier
        // one.
        string tmp = Path.Combine(Path.GetTempPath(), "PELNELIN-Lite-Cleanup-" + Guid.NewGuid().ToString("N") + ".exe");
        using (var src = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalnoLin.Cleanup.exe")) using (var dst = File.Create(tmp)) src.CopyTo(dst);
        Process.Start(new ProcessStartInfo(tmp, Process.GetCurrentProcess().Id + " \"" + AppDir + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        MessageBox.Show("Програмата ќе се отстрани по затворањето на овој прозорец.\nПроектите се зачувани во:\n" + JalnoLin.Demo.DataDirectory, "PELNELIN Кроење Lite");
    }
}
