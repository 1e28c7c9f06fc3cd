using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DALRITRO.Tools.EncryptConfigSections.Tests
{
    public class ProgramTests
    {
        // Runs the built tool as its users do, from the given folder, and returns its exit code
        // and everything it printed.
        private static (int ExitCode, string Output) RunTool(string folder, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DALRITRO.Tools.EncryptConfigSections.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        [Fact]
        public void ArgumentWithoutCommaIsReportedAndFailsTheRun()
        {
            var (exitCode, output) = RunTool(Directory.CreateTempSubdirectory().FullName, "NoCommaHere");

            Assert.Contains("NoCommaHere was improperly defined", output);
            Assert.NotEqual(0, exitCode);
        }
    }
}
