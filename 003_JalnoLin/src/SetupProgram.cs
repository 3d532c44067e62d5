/*
 * Runs a per-user installer either as a window or through a command-line switch. Main checks the
 * first argument: "/verify" calls SetupCore.VerifyPayload and can write a pass or fail report to a
 * file, "/uninstall" calls SetupCore.Uninstall, and any other input opens SetupWindow. The window
 * keeps its install button disabled until the acknowledgement box is ticked. A click then calls
 * SetupCore.Install on the UI thread and uses the returned state to choose the closing message and
 * whether to start the installed program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Fields are created at construction so that the event handlers wired in the constructor can reach
/// the same control instances.
/// </summary>
internal sealed class SetupWindow: Form {
    private readonly Button install = new Button();
    private readonly CheckBox accept = new CheckBox();
    private readonly CheckBox run = new CheckBox();
    private readonly Label status = new Label();

    internal SetupWindow() {
        Text = "PELNELIN Кроење Lite — инсталација";
        ClientSize = new System.Drawing.Size(650, 525);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = new System.Drawing.Font("Segoe UI", 10F);
        Controls.Add(new Label { Text = "PELNELIN Кроење Lite", Font = new System.Drawing.Font("Segoe UI", 20F, System.Drawing.FontStyle.Bold), AutoSize = true, Location = new System.Drawing.Point(22, 18) });
        Controls.Add(new Label { Text = "Демо-верзија — 60 дена од првото инсталирање", AutoSize = true, Location = new System.Drawing.Point(24, 66) });
        TextBox details = new TextBox {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new System.Drawing.Point(24, 102),
                Size = new System.Drawing.Size(600, 235),
                Text =
                "Програмата се инсталира само за тековниот Windows корисник, без администраторски права.\r\n\r\n" +
                "Демо-периодот е 60 дена од првата инсталација. Повторна инсталација не го обновува периодот. " +
                "Ако ја стартувате преносната копија пред инсталирање, периодот започнува при првото стартување.\r\n\r\n" +
                "ИЗВЕСТУВАЊЕ ЗА АНТИВИРУС\r\n" +
                "Setup-от и програмата не се дигитално потпишани и користат вграден Windows PowerShell. Некои антивируси или Windows SmartScreen може да прикажат предупредување, вклучително и лажно позитивно. Самото предупредување не докажува дека е лажно: проверете го изворот и конкретната детекција пред да продолжите.\r\n\r\n" +
                "Вашите проекти се зачувуваат одделно од програмските фајлови и не се бришат при деинсталација."
            };
        // Clearing the caret and selection, and again after Shown, stops the read-only notice from
        // opening with its whole text highlighted.
        details.TabStop = false;
        details.SelectionStart = 0;
        details.SelectionLength = 0;
        Controls.Add(details);
        Controls.Add(new Label { Text = "Локација: " + SetupCore.AppDir, Location = new System.Drawing.Point(24, 350), Size = new System.Drawing.Size(600, 43) });
        Shown += delegate {
            // Focus goes to the acknowledgement box so the text box takes no focus when the window
            // opens.
            ActiveControl = accept;
            details.SelectionStart = 0;
            details.SelectionLength = 0;
        };

        accept.Text = "Го прочитав известувањето и условот за демо-периодот.";
        accept.SetBounds(24, 397, 600, 27);
        Controls.Add(accept);
        // Install stays enabled only while the box is ticked, so unticking it disables the button
        // again.
        accept.CheckedChanged += delegate { install.Enabled = accept.Checked; };
        run.Text = "Стартувај ја програмата по инсталирањето";
        run.Checked = true;
        run.SetBounds(24, 430, 435, 27);
        Controls.Add(run);
        status.SetBounds(24, 474, 425, 36);
        Controls.Add(status);

        install.Text = "Инсталирај";
        install.Enabled = false;
        install.SetBounds(474, 470, 150, 35);
        Controls.Add(install);
        install.Click += DoInstall;

        // A missing resource yields null, in which case the window keeps the default icon and no
        // error is raised.
        using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalnoLin.logo.ico"))
            if (icon != null) Icon = new System.Drawing.Icon(icon);
    }

    /// <summary>
    /// Inputs are disabled before the blocking call so a second click cannot start another install
    /// while the first is running.
    /// </summary>
    private void DoInstall(object sender, EventArgs e) {
        install.Enabled = false;
        accept.Enabled = false;
        Cursor = Cursors.WaitCursor;
        status.Text = "Се инсталира...";
        // Install runs synchronously on the UI thread, so the status text is repainted now or it
        // would not appear until the handler returns.
        this.Refresh();
        try {
            var state = SetupCore.Install();
            status.Text = "Инсталацијата е завршена.";
            // Licensed state takes priority and shows the company, then an expired demo, otherwise
            // the expiry converted from UTC to local time.
            MessageBox.Show(
                state.IsLicensed ? "Инсталацијата е завршена. Регистрирано за: " + state.Company : state.Expired ? "Инсталацијата е завршена. Претходниот демо-период е истечен и не е обновен." : "Инсталацијата е завршена.\nДемо-период до: " + state.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
                "PELNELIN Кроење Lite");
            // An expired state suppresses launching even when the run box is ticked.
            if (run.Checked && !state.Expired) Process.Start(new ProcessStartInfo(Path.Combine(SetupCore.AppDir, "PELNELIN Kroenje Lite.exe")) { WorkingDirectory = SetupCore.AppDir, UseShellExecute = true });
            Close();
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "Инсталацијата не е завршена", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // On failure the button is re-enabled only if the box is still ticked, which keeps the
            // same rule as the CheckedChanged handler.
            accept.Enabled = true; install.Enabled = accept.Checked; status.Text = "Обидете се повторно.";
        } finally { Cursor = Cursors.Default; }
    }
}

internal static class SetupProgram {
    [STAThread]
    private static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            // Verification writes its report only when a second argument supplies a path, and it
            // returns 0 only if VerifyPayload did not throw.
            if (args.Length > 0 && args[0]=="/verify") {
                SetupCore.VerifyPayload();
                if (args.Length > 1) File.WriteAllText(args[1], "PASS: embedded payload paths, complete file list and SHA256 integrity.", System.Text.Encoding.UTF8);
                return 0;
            }
            if (args.Length > 0 && args[0]=="/uninstall") {
                SetupCore.Uninstall();
                return 0;
            }
            Application.Run(new SetupWindow());
            return 0;
        } catch (Exception ex) {
            // A verify failure with a report path writes the full exception there instead of
            // showing a dialog, and it returns 1.
            if (args.Length > 1 && args[0]=="/verify") { File.WriteAllText(args[1], ex.ToString(), System.Text.Encoding.UTF8); return 1; }
            MessageBox.Show(ex.Message, "PELNELIN Кроење Lite Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
