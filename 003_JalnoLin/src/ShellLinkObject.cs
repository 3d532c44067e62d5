using System.Runtime.InteropServices;

/// <summary>
/// The Windows shell's ShellLink COM class; it implements IShellLinkW and IPersistFile. Builds
/// that are not on Windows take the stand-in in stubs/ShellLink instead.
/// </summary>
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
internal class ShellLinkObject { }
