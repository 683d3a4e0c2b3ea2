/*
 * Runs a PowerShell script that sits beside the executable inside an in-process runspace, passing
 * a hidden-start switch through when asked. Main checks that the script exists, sets the working
 * directory, builds an STA runspace on the calling thread and invokes the script. Failures are
 * appended to a per-user log through Log, and startup failures also show a message box. The exit
 * code is 1 for a missing script or a thrown exception, otherwise 0.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows.Forms;

internal static class IxvitecLauncher
{
    [STAThread]
    private static int Main(string[] args)
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string script = Path.Combine(root, "core\\Ixvitec.ps1");

        if (!File.Exists(script))
        {
            MessageBox.Show("Some of Ixvitec Access's files are missing.\r\n\r\nPlease install Ixvitec Access again.",
                "Ixvitec Access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        bool startHidden = false;
        foreach (string arg in args)
        {
            // Matching ignores case, and every other argument is dropped rather than forwarded to
            // the script.
            if (string.Equals(arg, "-StartHidden", StringComparison.OrdinalIgnoreCase)) startHidden = true;
        }

        // Relative paths used by the script then resolve against the install folder, not the
        // folder the launcher was started from.
        Directory.SetCurrentDirectory(root);

        try
        {
            InitialSessionState state = InitialSessionState.CreateDefault();
            state.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
            state.ApartmentState = ApartmentState.STA;
            // STA plus UseCurrentThread runs the script on this STAThread thread, so it can build
            // Windows Forms UI; Invoke blocks until the script ends.
            state.ThreadOptions = PSThreadOptions.UseCurrentThread;

            using (Runspace runspace = RunspaceFactory.CreateRunspace(state))
            {
                runspace.ApartmentState = ApartmentState.STA;
                runspace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                runspace.Open();

                using (PowerShell powershell = PowerShell.Create())
                {
                    powershell.Runspace = runspace;

                    powershell.AddCommand(script);
                    // Added without a value, so it reaches the script as a switch.
                    if (startHidden) powershell.AddParameter("StartHidden");

                    powershell.Invoke();

                    // a real error, captured inside the runspace, goes to the
                    // log; a deliberate `exit` isn't an error
                    if (powershell.HadErrors && powershell.Streams.Error.Count > 0)
                    {
                        // Only the first error record is logged.
                        ErrorRecord record = powershell.Streams.Error[0];
                        if (record != null && record.Exception != null && !(record.Exception is ExitException))
                        {
                            Log(record.ToString() + "\r\n" + record.ScriptStackTrace);
                        }
                    }
                }
            }
        }
        catch (ExitException)
        {
            // a clean `exit` from the app itself, not a failure
        }
        catch (Exception ex)
        {
            Log(ex.ToString());
            MessageBox.Show("Ixvitec Access couldn't start:\r\n\r\n" + ex.Message,
                "Ixvitec Access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }

        return 0;
    }

    private static void Log(string text)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixvitec");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "launcher.log");
            // Each entry is a local timestamp in sortable form, then the text, then a blank line;
            // any failure here is swallowed.
            File.AppendAllText(file, DateTime.Now.ToString("s") + "  Ixvitec Access\r\n" + text + "\r\n\r\n");
        }
        catch { }
    }
}
