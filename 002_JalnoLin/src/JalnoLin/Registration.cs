/*
 * Issues and verifies RSA-signed license keys tied to a per-machine code and provides the dialog
 * that imports them. A key is "ASTKL1.<base64 payload>.<base64 signature>", where the payload
 * holds five pipe-separated fields: the tag, the device code, issue ticks, expiry ticks or 0 for
 * no expiry, and the base64 company name. LicenseCore derives the device code from the machine
 * GUID and reads the embedded public key. Its Apply turns a trial status into a licensed one when
 * the stored file validates, and otherwise keeps the error text. RegistrationWindow shows the
 * code, takes a pasted or opened key and hands it to Demo.ImportLicense.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;

// PELNELIN Кроење Lite — регистрација.
namespace JalnoLin {
    internal sealed class SignedLicense { internal string Company; internal DateTime IssuedUtc; internal DateTime? ExpiresUtc; }
    internal static class LicenseCodec {
        /// <summary>
        /// Trims and upper-cases before matching, so lowercase input is accepted; the pattern is
        /// the prefix plus four groups of four hex digits, the same shape DeviceCode produces.
        /// </summary>
        internal static string NormalizeDevice(string device) { string normalized = (device ?? "").Trim().ToUpperInvariant(); if (!Regex.IsMatch(normalized, "^ASTL-(?:[0-9A-F]{4}-){3}[0-9A-F]{4}$")) throw new InvalidOperationException("Невалидна шифра на компјутерот."); return normalized; }
        internal static string Sign(string privateXml, string device, string company, DateTime? expires, DateTime now) {
            device = NormalizeDevice(device); company = (company ?? "").Trim();
            // Company must be 1–120 characters with no CR, LF or pipe.
            if (company.Length < 1 || company.Length > 120 || Regex.IsMatch(company, "[\\r\\n|]")) throw new InvalidOperationException("Внесете име на фирмата (до 120 знаци).");
            if (expires.HasValue && expires.Value <= now) throw new InvalidOperationException("Рокот мора да е во иднина.");
            string payload = "ASTKL1|" + device + "|" + now.Ticks + "|" + (expires.HasValue ? expires.Value.Ticks.ToString() : "0") + "|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(company));
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            // PersistKeyInCsp false keeps the imported key out of a persisted key container; the
            // UTF-8 payload bytes are signed with SHA-256.
            using (var rsa = new RSACryptoServiceProvider(2048)) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(privateXml); return "ASTKL1." + Convert.ToBase64String(bytes) + "." + Convert.ToBase64String(rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))); }
        }
        internal static SignedLicense Validate(string text, string publicXml, string device, DateTime now) {
            // Input longer than 16000 characters is rejected before any decoding.
            text = (text ?? "").Trim(); if (text.Length > 16000) throw new InvalidOperationException("Невалиден регистрациски клуч.");
            string[] parts = text.Split('.'); if (parts.Length != 3 || parts[0] != "ASTKL1") throw new InvalidOperationException("Клучот не е за PELNELIN Кроење Lite.");
            byte[] bytes, signature; try { bytes = Convert.FromBase64String(parts[1]); signature = Convert.FromBase64String(parts[2]); } catch { throw new InvalidOperationException("Клучот е нецелосен или оштетен."); }
            // The signature is checked before the payload is parsed, so every field read below
            // comes from signed bytes.
            using (var rsa = new RSACryptoServiceProvider(2048)) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicXml); if (!rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidOperationException("Регистрацискиот потпис не е исправен."); }
            string[] payload = Encoding.UTF8.GetString(bytes).Split('|');
            long issued, expiresTicks;
            // Any field mismatch, including a key issued for another device code, gets the same
            // message.
            if (payload.Length != 5 || payload[0] != "ASTKL1" || payload[1] != NormalizeDevice(device) || !long.TryParse(payload[2], out issued) || !long.TryParse(payload[3], out expiresTicks)) throw new InvalidOperationException("Клучот не одговара на овој компјутер.");
            DateTime issuedUtc = new DateTime(issued, DateTimeKind.Utc); DateTime? expires = expiresTicks == 0 ? (DateTime?)null : new DateTime(expiresTicks, DateTimeKind.Utc);
            string company = Encoding.UTF8.GetString(Convert.FromBase64String(payload[4]));
            // Allows 5 minutes of clock skew, matching the trial rollback check.
            if (now.AddMinutes(5) < issuedUtc) throw new InvalidOperationException("Проверете го датумот на компјутерот.");
            // A dated key is rejected if its expiry is not after issue or has already passed; 0
            // ticks means no expiry.
            if (expires.HasValue && (expires <= issuedUtc || now >= expires.Value)) throw new InvalidOperationException("Регистрацискиот клуч е истечен.");
            return new SignedLicense { Company = company, IssuedUtc = issuedUtc, ExpiresUtc = expires };
        }
    }
    internal static class LicenseCore {
        /// <summary>
        /// Read from the assembly on every access.
        /// </summary>
        internal static string PublicXml { get { using (Stream stream = typeof(Demo).Assembly.GetManifestResourceStream("JalnoLin.license-public.xml")) { if (stream == null) throw new InvalidOperationException("Недостига јавниот регистрациски клуч."); using (var reader = new StreamReader(stream, Encoding.UTF8, true)) return reader.ReadToEnd(); } } }
        internal static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELNELINKroenjeLite", "License", "activation.astlic"); } }
        internal static string DeviceCode {
            get {
                // If the Cryptography key cannot be opened or read, the empty catch leaves value
                // empty and the machine name is used instead.
                string value = ""; try { using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) value = Convert.ToString(key.GetValue("MachineGuid", "")); } catch {}
                if (string.IsNullOrEmpty(value)) value = Environment.MachineName;
                string hex, code;
                // SHA-256 of a fixed prefix plus the value gives uppercase hex; the first 16 hex
                // digits (8 bytes) are grouped in fours. Example: "0123456789ABCDEF" becomes
                // "ASTL-0123-4567-89AB-CDEF".
                using (SHA256 sha = SHA256.Create()) { hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("PELNELIN-KROENJE-LITE-2026-v1|" + value))).Replace("-", "").Substring(0, 16); code = "ASTL-" + hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4); }
                return code;
            }
        }
        /// <summary>
        /// Reset at the start of every Apply, so it only describes the latest check.
        /// </summary>
        internal static string Problem = "";
        /// <summary>
        /// With no file the trial passes through unchanged. A valid key gives Expired false; a
        /// perpetual key gets DateTime.MaxValue and int.MaxValue days. Any validation failure,
        /// including an expired key, returns the trial and keeps the message in Problem.
        /// </summary>
        internal static TrialStatus Apply(TrialStatus trial) { Problem = ""; if (!File.Exists(FilePath)) return trial; try { var license = LicenseCodec.Validate(File.ReadAllText(FilePath, Encoding.UTF8), PublicXml, DeviceCode, DateTime.UtcNow); return new TrialStatus { StartedUtc = trial.StartedUtc, ExpiresUtc = license.ExpiresUtc ?? DateTime.MaxValue, Expired = false, RemainingDays = license.ExpiresUtc.HasValue ? (int)Math.Ceiling((license.ExpiresUtc.Value - DateTime.UtcNow).TotalDays) : int.MaxValue, IsLicensed = true, Company = license.Company, IsPerpetual = !license.ExpiresUtc.HasValue }; } catch (Exception error) { Problem = error.Message; return trial; } }
    }
    internal sealed class RegistrationWindow : Form {
        private readonly TextBox key = new TextBox();
        private readonly Label status = new Label();
        internal RegistrationWindow() {
            Text = "PELNELIN Lite — регистрација"; ClientSize = new Size(620, 430); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; Font = new Font("Segoe UI", 10);
            Controls.Add(new Label { Text = "Регистрација за овој компјутер", Font = new Font("Segoe UI", 15, FontStyle.Bold), Location = new Point(20,18), AutoSize = true });
            var code = new TextBox { Text = Demo.DeviceCode, ReadOnly = true, Location = new Point(20,65), Size = new Size(420,28) }; Controls.Add(code);
            // The device code is recomputed for the clipboard instead of being read from the text
            // box.
            var copy = new Button { Text = "Копирај шифра", Location = new Point(450,63), Size = new Size(150,31) }; copy.Click += (s,e) => Clipboard.SetText(Demo.DeviceCode); Controls.Add(copy);
            Controls.Add(new Label { Text = "Испратете ја шифрата до издавачот. Добиениот клуч залепете го подолу\nили отворете ја добиената .astlic датотека.", Location = new Point(20,108), Size = new Size(580,48) });
            key.Multiline = true; key.ScrollBars = ScrollBars.Vertical; key.SetBounds(20,162,580,120); Controls.Add(key);
            var open = new Button { Text = "Отвори клуч...", Location = new Point(20,296), Size = new Size(150,34) };
            // Opening a file only fills the text box; nothing is activated until the button is
            // pressed.
            open.Click += (s,e) => { using (var dialog = new OpenFileDialog { Filter = "PELNELIN регистрација (*.astlic)|*.astlic|Сите фајлови|*.*" }) if (dialog.ShowDialog()==DialogResult.OK) key.Text = File.ReadAllText(dialog.FileName); };
            Controls.Add(open);
            var activate = new Button { Text = "АКТИВИРАЈ", Location = new Point(450,296), Size = new Size(150,34) };
            // On success the dialog closes with OK; on failure the message is shown and the dialog
            // stays open for another try.
            activate.Click += (s,e) => { try { Demo.ImportLicense(key.Text); MessageBox.Show("Регистрацијата е успешна.", "PELNELIN Lite"); DialogResult = DialogResult.OK; Close(); } catch (Exception error) { MessageBox.Show(error.Message, "Регистрација", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
            Controls.Add(activate);
            status.SetBounds(20,350,580,62); Controls.Add(status);
            // Refreshes the status first so Description and RegistrationProblem are current; an
            // Initialize failure such as a rolled-back clock shows as the status text.
            try { Demo.Initialize(); status.Text = Demo.Description + (Demo.RegistrationProblem.Length > 0 ? "\n" + Demo.RegistrationProblem : ""); } catch (Exception error) { status.Text = error.Message; }
        }
    }
}
