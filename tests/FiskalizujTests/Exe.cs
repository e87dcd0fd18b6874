using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FiskalizujTests
{
    /// <summary>
    /// Runs the built FiskalizujEXE.exe as a user does: under mono with MONO_IOMAP=all, in a scratch
    /// working folder that also holds its cookie storage, in a time zone ahead of UTC.
    /// </summary>
    public class Exe
    {
        public readonly string WorkDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fiskalizuj-" + Guid.NewGuid().ToString("N"))).FullName;

        public int ExitCode { get; private set; }

        public string Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FiskalizujEXE.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                WorkingDirectory = WorkDir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["XDG_DATA_HOME"] = WorkDir;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = WorkDir;
            start.EnvironmentVariables["TZ"] = "Europe/Zagreb";
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                ExitCode = process.ExitCode;
                return output;
            }
        }

        public string Read(string file)
        {
            return File.ReadAllText(Path.Combine(WorkDir, file));
        }
    }
}
