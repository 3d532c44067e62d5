// STAND-IN for the Windows shell's ShellLink COM class (003_JalnoLin/src/ShellLinkObject.cs),
// which Mono cannot create: it has no COM. Builds that are not on Windows take this file instead.
// It keeps what SetupCore sets, and Save writes a small text file at the link's path naming its
// target, arguments, working folder, icon and description; the members that setup never calls
// throw. Marshal stands in for COM's release, which Mono refuses for an object that is not COM's:
// SetupCore, in the global namespace, finds it before the one that its using brings in.
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

internal sealed class ShellLinkObject : IShellLinkW, IPersistFile {
    private string target, arguments, folder, icon, description; private int iconIndex;
    public void SetPath(string file) { target = file; }
    public void SetArguments(string arguments) { this.arguments = arguments; }
    public void SetWorkingDirectory(string directory) { folder = directory; }
    public void SetIconLocation(string iconPath, int iconIndex) { icon = iconPath; this.iconIndex = iconIndex; }
    public void SetDescription(string name) { description = name; }
    public void Save(string fileName, bool remember) {
        File.WriteAllText(fileName, "Target=" + target + "\nArguments=" + arguments + "\nWorkingDirectory=" + folder + "\nIcon=" + icon + "," + iconIndex + "\nDescription=" + description + "\n", Encoding.UTF8);
    }
    public void GetPath(StringBuilder file, int length, IntPtr findData, uint flags) { throw new NotSupportedException(); }
    public void GetIDList(out IntPtr idList) { throw new NotSupportedException(); }
    public void SetIDList(IntPtr idList) { throw new NotSupportedException(); }
    public void GetDescription(StringBuilder name, int length) { throw new NotSupportedException(); }
    public void GetWorkingDirectory(StringBuilder directory, int length) { throw new NotSupportedException(); }
    public void GetArguments(StringBuilder arguments, int length) { throw new NotSupportedException(); }
    public void GetHotkey(out short hotkey) { throw new NotSupportedException(); }
    public void SetHotkey(short hotkey) { throw new NotSupportedException(); }
    public void GetShowCmd(out int showCommand) { throw new NotSupportedException(); }
    public void SetShowCmd(int showCommand) { throw new NotSupportedException(); }
    public void GetIconLocation(StringBuilder iconPath, int length, out int iconIndex) { throw new NotSupportedException(); }
    public void SetRelativePath(string relativePath, uint reserved) { throw new NotSupportedException(); }
    public void Resolve(IntPtr window, uint flags) { throw new NotSupportedException(); }
    public void GetClassID(out Guid classId) { throw new NotSupportedException(); }
    public int IsDirty() { throw new NotSupportedException(); }
    public void Load(string fileName, int mode) { throw new NotSupportedException(); }
    public void SaveCompleted(string fileName) { throw new NotSupportedException(); }
    public void GetCurFile(out string fileName) { throw new NotSupportedException(); }
}

internal static class Marshal { internal static int FinalReleaseComObject(object o) { return 0; } }
