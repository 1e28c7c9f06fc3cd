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

        private const string ConfigFile = "DALRITRO.Server.WindowsService.exe.config";
        private const string MailSection = "DALRITRO.Server.WindowsService.MailSection,DALRITRO.Server.WindowsService";

        // A fresh folder holding the service stand-in, as the tool's users run it.
        private static string NewServiceFolder()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in new[] { "DALRITRO.Server.WindowsService.exe", ConfigFile })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            }
            return folder;
        }

        [Fact]
        public void ArgumentWithoutCommaIsReportedAndFailsTheRun()
        {
            var (exitCode, output) = RunTool(Directory.CreateTempSubdirectory().FullName, "NoCommaHere");

            Assert.Contains("NoCommaHere was improperly defined", output);
            Assert.NotEqual(0, exitCode);
        }

        [Fact]
        public void MissingSectionIsReportedAndEndsTheRun()
        {
            var folder = NewServiceFolder();
            var before = File.ReadAllText(Path.Combine(folder, ConfigFile));

            var (_, output) = RunTool(folder, "X.NoSuchSection,Y", MailSection);

            Assert.Contains("Config section NoSuchSection is not specified", output);
            Assert.Equal(before, File.ReadAllText(Path.Combine(folder, ConfigFile)));
        }
    }
}
