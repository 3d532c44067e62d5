/*
 * Entry point that gates startup on the trial or license and then runs an embedded PowerShell
 * script in an STA runspace on the UI thread; any failure is written to a log file and shown in a
 * message box.
 */
using System;
using System.IO;
using System.Text;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows.Forms;

/* PELNELIN Кроење Lite: демо + регистрација.
 * Влезна точка: проверка на демо/лиценцата, вчитување на вградениот PowerShell монолит.
 * Демото е истечено ⇒ проверката ја исфрла програмата, монолитот дури не се вчитува. */
internal static class Program {
    [STAThread]
    private static void Main() {
        try {
            // False means the trial has expired and the registration dialog closed without a valid
            // key.
            bool ready = JalnoLin.Demo.EnsureStartup();
            if (!ready) return;
            // Runs Initialize again and throws if the status is expired.
            JalnoLin.Demo.AssertActive();
            Directory.CreateDirectory(JalnoLin.Demo.DataDirectory);
            // Relative paths used while the script runs resolve against the application folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            using (Runspace runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault())) {
                using (PowerShell ps = PowerShell.Create()) {
                    // STA and UseCurrentThread must be set before Open so the script runs on this
                    // STA thread, where Windows Forms code works.
                    runspace.ApartmentState = ApartmentState.STA; runspace.ThreadOptions = PSThreadOptions.UseCurrentThread; runspace.Open(); ps.Runspace = runspace;
                    ps.AddScript(JalnoLin.Demo.LoadText("KroenjeIverica.ps1"));
                    ps.Invoke();
                    // Non-terminating script errors are gathered into one exception for the outer
                    // handler.
                    if (ps.HadErrors) { var sb = new StringBuilder(); foreach (var error in ps.Streams.Error) sb.AppendLine(error.ToString()); throw new Exception(sb.ToString()); }
                }
            }
        } catch (Exception ex) {
            // The log is overwritten on each failure; errors while logging are swallowed so the
            // message box still appears.
            try { Directory.CreateDirectory(JalnoLin.Demo.DataDirectory); File.WriteAllText(Path.Combine(JalnoLin.Demo.DataDirectory,"PELNELIN-error.log"), ex.ToString(), Encoding.UTF8); } catch {}
            MessageBox.Show(ex.Message, "PELNELIN Кроење Lite", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
