// STAND-IN for Windows PowerShell 5.1's hosting API (System.Management.Automation), which no
// package runs on .NET Framework under Mono. It holds only the members that 002_JalnoLin's
// Program.cs calls. It runs no script and makes up no output: Invoke checks that an opened
// runspace and a script were handed over, then returns with no errors. On Windows the real
// assembly is used.
using System;
using System.Collections.Generic;
using System.Threading;

namespace System.Management.Automation.Runspaces {
    public enum PSThreadOptions { Default, UseNewThread, ReuseThread, UseCurrentThread }
    public sealed class InitialSessionState { public static InitialSessionState CreateDefault() { return new InitialSessionState(); } }
    public static class RunspaceFactory { public static Runspace CreateRunspace(InitialSessionState state) { return new Runspace(); } }
    public sealed class Runspace : IDisposable {
        internal bool Opened { get; private set; }
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        public void Open() { Opened = true; }
        public void Dispose() { Opened = false; }
    }
}

namespace System.Management.Automation {
    using System.Management.Automation.Runspaces;
    public sealed class PSDataStreams { public List<object> Error { get; } = new List<object>(); }
    public sealed class PowerShell : IDisposable {
        private readonly List<string> scripts = new List<string>();
        public static PowerShell Create() { return new PowerShell(); }
        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public bool HadErrors { get { return Streams.Error.Count > 0; } }
        public PowerShell AddScript(string script) { scripts.Add(script); return this; }
        public void Invoke() {
            if (Runspace == null || !Runspace.Opened) throw new InvalidOperationException("The runspace is not open.");
            if (scripts.Count == 0 || scripts.Exists(string.IsNullOrWhiteSpace)) throw new InvalidOperationException("No script was added.");
        }
        public void Dispose() { }
    }
}
