/*
 * Runs an external program without a window, waits for it to finish, and returns its exit code
 * along with both captured output streams. prepareProcess builds the start settings and
 * SyncExecuteSlientCommand carries out the run.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
    public class ProcessHelper
    {
        /// <summary>
        /// Starts the specified process without a window, waits for it and captures its standard output and error
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="args"></param>
        public static void SyncExecuteSlientCommand(string fileName, string args, out int exitCode, out string stdOut, out string stdErr)
        {
            // A null or empty file name throws before the try block, so this is the only failure
            // the caller receives as an exception.
            if (fileName == null || fileName == String.Empty) throw new ArgumentException("fileName");
            try
            {
                Process process = prepareProcess(fileName, args, true, true);
                process.Start();
                string errText = null;
                // Standard error is read on its own thread while this thread reads standard
                // output. This way a child that fills one pipe cannot block while the other pipe
                // is being read to its end.
                Thread errReader = new Thread(() => errText = process.StandardError.ReadToEnd());
                errReader.Start();
                stdOut = process.StandardOutput.ReadToEnd();
                errReader.Join();
                process.WaitForExit();
                exitCode = process.ExitCode;
                stdErr = errText;
                process.Dispose();
            }
            catch (Exception ex)
            {
                // Any later failure is logged and reported as exit code -1 with null output
                // strings.
                Logger.Logger.IgnoreError(ex);
                exitCode = -1;
                stdErr = null;
                stdOut = null;
            }
        }

        private static Process prepareProcess(string fileName, string args, bool bRedirectstdout, bool bRedirectstderr)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = fileName;
            psi.Arguments = args;
            // Shell execution must be off for the output streams to be redirected.
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = bRedirectstdout;
            psi.RedirectStandardError = bRedirectstderr;
            psi.CreateNoWindow = true;
            return new Process { StartInfo = psi };
        }

    }
}
