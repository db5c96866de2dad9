/*
 * Waits for a process given by id to exit, then starts a given executable with its own folder as
 * working directory. Main configures logging from a file beside the assembly, logs the arguments,
 * and expects exactly two: a process id and an executable path. If that process can't be found or
 * waited on, the failure is logged and the launch still goes ahead. A missing executable ends with
 * exit code 1, as does a start failure after a message box.
 */
using System;
using System.Timers;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using log4net;
using log4net.Config;

namespace org.fentetix.cmcf.aum.bootstrap.clonespawner
{
class Spawner
{
    private static readonly ILog myLog = LogManager.GetLogger(
        MethodBase.GetCurrentMethod().DeclaringType);

    [STAThread]
    static void Main(string[] args)
    {
        string loc = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location);
        string configFile = Path.Combine(loc, "logging.xml");
        // ConfigureAndWatch also reapplies logging.xml if the file changes while the spawner runs.
        XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));

        string msgArgs = "Args:" + Environment.NewLine;
        foreach (string arg in args)
        {
            msgArgs += arg + Environment.NewLine;
        }
        myLog.Debug(msgArgs);

        // Any other argument count returns quietly after the log, starting nothing.
        if (args.Length != 2)
        {
            return;
        }

        Process parent = null;
        int pid = int.Parse(args[0]);
        string executable = args[1];
        try
        {
            parent = Process.GetProcessById(pid);
        }
        catch (Exception ex)
        {
            myLog.Debug("Failed to get process " + pid + Environment.NewLine
                + ex.GetType().Name + ": " + ex.Message);
            parent = null;
        }

        if (parent != null)
        {
            myLog.Debug("Attempting to wait for " + pid);
            try {
            // Blocks with no timeout until the parent process ends.
            parent.WaitForExit();
            }
            catch (Exception ex)
            {
                myLog.Debug("Failed to wait on process " + pid + Environment.NewLine
                    + ex.GetType().Name + ": " + ex.Message);
            }
            myLog.Debug("Done waiting for " + pid);
        }

        FileInfo fi = new FileInfo(executable);
        if (!fi.Exists)
        {
            myLog.Debug("Application spawner could not find " + executable);
            Environment.Exit(1);
        }

        myLog.Debug("Executing " + executable);
        try
        {
            ProcessStartInfo pi = new ProcessStartInfo(executable);
            // Relative paths used by the started program resolve against its own folder, not the
            // spawner's.
            pi.WorkingDirectory = fi.DirectoryName;
            Process.Start(pi);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Application spawner could not start executable " + executable
                + Environment.NewLine + ex.GetType().Name + ": " + ex.Message);
            Environment.Exit(1);
        }
    }
}
}
