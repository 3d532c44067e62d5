/*
 * Deletes a fixed set of application files from one per-user folder once a given process has
 * exited, then removes that folder if it is left empty. Main takes a process id and a folder path,
 * and acts only if the folder resolves to the expected local application data path. It waits for
 * the process, then deletes only the listed files inside that folder. Any exception ends the run
 * silently.
 */
using System;
using System.Diagnostics;
using System.IO;

static class Cleanup
{
    static void Main(string[] args)
    {
        try
        {
            // Expects exactly two arguments, the process id first and the folder second; with any
            // other count it does nothing.
            if (args.Length != 2)
                return;

            string allowedFolder = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PELNELINKroenjeLite",
                "App"));
            string folder = Path.GetFullPath(args[1]);
            // Both paths are made absolute and compared ignoring case, so a relative or
            // differently cased path to the same folder still matches.
            if (!string.Equals(allowedFolder, folder, StringComparison.OrdinalIgnoreCase))
                return;

            int processId;
            if (!int.TryParse(args[0], out processId))
                return;

            // If no process has the id, GetProcessById throws ArgumentException, which is caught
            // below, and deletion goes ahead as if the process had exited.
            try
            {
                // Waits at most 60000 ms (one minute) for the given process; if it is still
                // running, nothing is deleted.
                // HasExited is polled, since Mono's WaitForExit returns at once for a process
                // that this one did not start.
                Process process = Process.GetProcessById(processId);
                for (int waited = 0; waited < 60000 && !process.HasExited; waited += 100)
                    System.Threading.Thread.Sleep(100);
                if (!process.HasExited)
                    return;
            }
            catch (ArgumentException) { }

            string[] names = new string[]
            {
                "PELNELIN Kroenje Lite.exe",
                "logo.png",
                "logo.ico",
                "UPATSTVO.txt",
                "Uninstall.exe"
            };
            foreach (string name in names)
            {
                string path = Path.GetFullPath(Path.Combine(allowedFolder, name));
                // A file is deleted only if its resolved parent is the folder itself, so a listed
                // name cannot reach outside it.
                if (string.Equals(Path.GetDirectoryName(path), allowedFolder, StringComparison.OrdinalIgnoreCase)
                    && File.Exists(path))
                {
                    File.Delete(path);
                }
            }

            // The folder is removed only when empty; any other entry left in it keeps it.
            if (Directory.Exists(allowedFolder) && Directory.GetFileSystemEntries(allowedFolder).Length == 0)
                Directory.Delete(allowedFolder);
        }
        catch { }
    }
}
