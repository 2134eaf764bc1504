/*
 * Starts a program from the test assembly's folder under mono and returns its exit code. Standard
 * output, followed by standard error, comes back in one string.
 */
using System.Diagnostics;
using System.IO;

namespace Tests
{
    // Starts one of the suite's programs from the output folder under mono, as the README does.
    static class ProgramRunner
    {
        public static string BinDir => Path.GetDirectoryName(typeof(ProgramRunner).Assembly.Location);

        public static int Run(string exe, string arguments, out string output)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, exe) + "\" " + arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = BinDir
            };
            using (var process = Process.Start(info))
            {
                // Standard error is read asynchronously while standard output is read to the end.
                // Reading both synchronously, one after the other, can block when the child fills
                // the pipe that is not being read.
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // error.Result waits for the error stream's end, which has come by the time the
                // process has exited.
                output += error.Result;
                return process.ExitCode;
            }
        }
    }
}
