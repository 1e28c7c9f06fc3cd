/*
 * Runs the built EncryptConfigSections tool through dotnet in a temporary folder, as a separate
 * process, and checks its exit code, console text and the config file it leaves behind.
 * ServiceFolder gives each test that needs a config its own copy of the service executable and
 * config, so tests share no files. Section arguments take the form "Type,Assembly", and the tool
 * reports a section by the last dotted part of its type name. Protection is checked both in the
 * saved XML and by reading the values back through ConfigurationManager.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DALRITRO.Server.WindowsService;
using Xunit;

namespace DALRITRO.Tools.EncryptConfigSections.Tests
{
    public class ProgramTests
    {
        private const string Config = "DALRITRO.Server.WindowsService.exe.config";
        private const string Database = "DALRITRO.Server.WindowsService.DatabaseSection,DALRITRO.Server.WindowsService";
        private const string Mail = "DALRITRO.Server.WindowsService.MailSection,DALRITRO.Server.WindowsService";

        // Runs the built tool as its users do, from the given folder.
        private static (int ExitCode, string Output) RunTool(string folder, params string[] args)
        {
            var tool = Path.Combine(AppContext.BaseDirectory, "DALRITRO.Tools.EncryptConfigSections.dll");
            // The tool's DLL path goes first, so dotnet runs it with the test arguments following.
            var start = new ProcessStartInfo("dotnet", args.Prepend(tool)) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            using var process = Process.Start(start);
            // Standard error is drained in the background while standard output is read, so
            // neither pipe can fill up and stall the child process. The returned text is standard
            // output followed by standard error, so only Contains-style checks make sense on it.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        // A fresh folder holding the service stand-in and its config.
        private static string ServiceFolder()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in new[] { "DALRITRO.Server.WindowsService.exe", Config })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            }
            return folder;
        }

        [Fact]
        public void ArgumentWithoutCommaIsReportedAndFailsTheRun()
        {
            // No config is copied here; the test checks only the message and a non-zero exit code.
            var (exitCode, output) = RunTool(Directory.CreateTempSubdirectory().FullName, "NoCommaHere");

            Assert.Contains("NoCommaHere was improperly defined", output);
            Assert.NotEqual(0, exitCode);
        }

        [Fact]
        public void MissingSectionIsReportedAndEndsTheRun()
        {
            var folder = ServiceFolder();
            var plain = File.ReadAllText(Path.Combine(folder, Config));

            // The valid Mail argument comes after the bad one, so an unchanged file shows the run
            // stopped before protecting Mail.
            var (_, output) = RunTool(folder, "X.NoSuchSection,Y", Mail);

            Assert.Contains("Config section NoSuchSection is not specified", output);
            Assert.Equal(plain, File.ReadAllText(Path.Combine(folder, Config)));
        }

        [Fact]
        public void ProtectsTheNamedSections()
        {
            var path = Path.Combine(ServiceFolder(), Config);

            Assert.Equal(0, RunTool(Path.GetDirectoryName(path), Database, Mail).ExitCode);

            var saved = XDocument.Load(path).Root;
            foreach (var section in new[] { saved.Element("DatabaseSection"), saved.Element("MailSection") })
            {
                Assert.Equal("DataProtectionConfigurationProvider", (string)section.Attribute("configProtectionProvider"));
                Assert.NotNull(section.Element("EncryptedData").Element("CipherData").Element("CipherValue"));
            }
            Assert.DoesNotContain("DbSecret1", saved.ToString());
            Assert.DoesNotContain("MailSecret2", saved.ToString());
            // Reading through ConfigurationManager decrypts the protected sections, which proves
            // the ciphertext turns back into the original values.
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
            Assert.Equal("Server=db;User Id=service;Password=DbSecret1", ((DatabaseSection)config.GetSection("DatabaseSection")).ConnectionString);
            Assert.Equal("MailSecret2", ((MailSection)config.GetSection("MailSection")).Password);
        }

        [Fact]
        public void SecondRunLeavesProtectedSectionsUntouched()
        {
            var folder = ServiceFolder();
            // Protect uses a random nonce, so re-encrypting would change the bytes; an identical
            // file shows already protected sections are skipped.
            RunTool(folder, Database, Mail);
            var protectedOnce = File.ReadAllBytes(Path.Combine(folder, Config));

            Assert.Equal(0, RunTool(folder, Database, Mail).ExitCode);
            Assert.Equal(protectedOnce, File.ReadAllBytes(Path.Combine(folder, Config)));
        }
    }
}
