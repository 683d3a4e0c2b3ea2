// A stand-in for PowerShell's engine, which has no build that runs under Mono. It holds only the
// members the launcher calls and hands the script on to pwsh, the PowerShell global tool.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace Microsoft.PowerShell
{
    public enum ExecutionPolicy { Bypass }
}

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions { UseCurrentThread }

    public class InitialSessionState
    {
        public Microsoft.PowerShell.ExecutionPolicy ExecutionPolicy { get; set; }
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }

        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
    }

    public class Runspace : IDisposable
    {
        public Runspace(InitialSessionState state) { InitialSessionState = state; }

        public InitialSessionState InitialSessionState { get; private set; }
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }

        // pwsh starts afresh for each Invoke, so there is nothing to open or dispose.
        public void Open() { }
        public void Dispose() { }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState state) { return new Runspace(state); }
    }
}

namespace System.Management.Automation
{
    public class ExitException : Exception { }

    public class ErrorRecord
    {
        public ErrorRecord(string text) { Exception = new Exception(text); }

        public Exception Exception { get; private set; }
        // pwsh's error text already names the script line.
        public string ScriptStackTrace { get { return ""; } }
        public override string ToString() { return Exception.Message; }
    }

    public class PSDataStreams
    {
        public readonly List<ErrorRecord> Error = new List<ErrorRecord>();
    }

    public class PowerShell : IDisposable
    {
        private string command;
        private string parameters = "";

        public Runspace Runspace { get; set; }
        public bool HadErrors { get; private set; }
        public readonly PSDataStreams Streams = new PSDataStreams();

        public static PowerShell Create() { return new PowerShell(); }

        public PowerShell AddCommand(string path) { command = path; return this; }

        // Only switches are passed.
        public PowerShell AddParameter(string name) { parameters += " -" + name; return this; }

        public void Invoke()
        {
            ProcessStartInfo info = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -ExecutionPolicy "
                + Runspace.InitialSessionState.ExecutionPolicy + " -File \"" + command + "\"" + parameters);
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            // Plain error text, with no colour codes, for the log.
            info.EnvironmentVariables["NO_COLOR"] = "1";
            using (Process process = Process.Start(info))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (errors.Length > 0) Streams.Error.Add(new ErrorRecord(errors));
                // A non-zero exit with no error text is the script's own `exit`.
                HadErrors = errors.Length > 0 || process.ExitCode != 0;
            }
        }

        public void Dispose() { }
    }
}
