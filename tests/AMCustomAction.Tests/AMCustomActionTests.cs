using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AuthManager.Tests
{
    // Runs AMCustomAction.exe as the Windows Installer does, under Mono's stand-ins for Windows,
    // and checks what it leaves in the registry store, the folders, the install log and the event log.
    public class AMCustomActionTests : IDisposable
    {
        private const string LogFile = "/usr/share/Contoso Ltd/AuthManager/contoso_install_log.txt";
        private const string InstallDir = "/Contoso Ltd/Authentication Manager";
        private const string PolicyFile = "/usr/share/Contoso Ltd/Authentication Manager/AuthenticationManager.exe.config";
        private const string EnrollLink = "/usr/Start Menu/Programs/Security by Contoso/Enroll Fingerprints.lnk";
        private const string UewLink = InstallDir + "/Universal Enrollment Wizard.lnk";

        private readonly string Work = Path.Combine(Path.GetTempPath(), "amca-" + Guid.NewGuid().ToString("N"));
        private readonly string Registry;
        private readonly string EventLogDir;

        public AMCustomActionTests()
        {
            Dispose();
            Registry = Path.Combine(Work, "registry");
            EventLogDir = Path.Combine(Work, "eventlog");
            Directory.CreateDirectory(Work);
            string seed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/registry");
            Process.Start("cp", "-r \"" + seed + "\" \"" + Registry + "\"").WaitForExit();
            Directory.CreateDirectory(InstallDir);
        }

        public void Dispose()
        {
            foreach (string dir in new[] { Work, "/usr/share/Contoso Ltd", "/Contoso Ltd", "/usr/Start Menu/Programs/Security by Contoso" })
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }

        private int Run(string args, bool sensor = false)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AMCustomAction.exe") + "\" " + args);
            info.UseShellExecute = false;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + EventLogDir;
            info.EnvironmentVariables["UPEK_SENSOR_PRESENT"] = sensor ? "1" : "0";
            info.RedirectStandardError = true;
            using (Process proc = Process.Start(info))
            {
                proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        private string Values(string key)
        {
            return File.ReadAllText(Path.Combine(Registry, "LocalMachine", key, "values.xml"));
        }

        private string Lsa()
        {
            return Values("system/currentcontrolset/control/lsa");
        }

        private static int Count(string text, string part)
        {
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        private static void WritePolicyFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PolicyFile));
            File.WriteAllText(PolicyFile, "<configuration><appSettings><add key=\"Other\" value=\"x\"/>" +
                "<add key=\"LogonPolicy\" value=\"FingerprintOnly\"/></appSettings></configuration>");
        }

        private string EventLogText()
        {
            string dir = Path.Combine(EventLogDir, "Application");
            return Directory.Exists(dir) ? string.Concat(Directory.GetFiles(dir).Select(File.ReadAllText)) : "";
        }

        [Fact]
        public void InstallOpensLogAndWritesItsLines()
        {
            Assert.Equal(0, Run("/Install INSTALLDIR S-1-5-21-7"));

            string log = File.ReadAllText(LogFile);
            Assert.Contains("Contoso Install Log starts", log);
            Assert.Contains("TargetDir = ", log);
            Assert.Contains("EnrollmentAgentSid = S-1-5-21-7", log);
            Assert.Contains("AMInstall() -->", log);
            Assert.Contains("<-- AMInstall()", log);
        }

        [Fact]
        public void CommitRegistersAuthPackageOnce()
        {
            Assert.Equal(0, Run("/Commit"));
            Assert.Equal(0, Run("/Commit"));

            Assert.Contains("<string>msv1_0</string>", Lsa());
            Assert.Equal(1, Count(Lsa(), "<string>wvauth</string>"));
        }

        [Fact]
        public void CommitRemovesEnrollLinkOnlyWithoutSensor()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(EnrollLink));
            File.WriteAllText(EnrollLink, "");

            Assert.Equal(0, Run("/Commit", sensor: true));
            Assert.True(File.Exists(EnrollLink));
            Assert.Contains("Link is not removed.", File.ReadAllText(LogFile));

            Assert.Equal(0, Run("/Commit"));
            Assert.False(File.Exists(EnrollLink));
            Assert.Contains("Link to self-enrollment wizard is deleted.", File.ReadAllText(LogFile));
        }

        [Fact]
        public void CommitCreatesWizardShortcut()
        {
            Assert.Equal(0, Run("/Commit"));

            string[] lines = File.ReadAllLines(UewLink);
            Assert.Contains(@"TargetPath=\Contoso Ltd\Authentication Manager\UEW.exe", lines);
            Assert.Contains("Arguments=--config uew.xml", lines);
        }

        [Fact]
        public void CommitMovesPolicyFromFileOnlyWhenRegistryHasNone()
        {
            const string policyKey = "software/policies/contoso ltd/authentication manager";
            Directory.Delete(Path.Combine(Registry, "LocalMachine/software"), true);
            WritePolicyFile();

            Assert.Equal(0, Run("/Commit"));
            Assert.Contains("FingerprintOnly", Values(policyKey));
            Assert.DoesNotContain("\"x\"", Values(policyKey));
            Assert.False(File.Exists(PolicyFile));

            WritePolicyFile();
            Assert.Equal(0, Run("/Commit"));
            Assert.True(File.Exists(PolicyFile));
            Assert.Contains("Policy found in registry, no conversion needed.", File.ReadAllText(LogFile));
        }

        [Fact]
        public void RollbackWritesItsLines()
        {
            Assert.Equal(0, Run("/Rollback"));

            string log = File.ReadAllText(LogFile);
            Assert.Contains("AMRollback() -->", log);
            Assert.Contains("<-- AMRollback()", log);
        }

        [Fact]
        public void UninstallRemovesShortcutAndAuthPackageOnly()
        {
            Assert.Equal(0, Run("/Commit"));
            Assert.True(File.Exists(UewLink));

            Assert.Equal(0, Run("/Uninstall"));
            Assert.False(File.Exists(UewLink));
            Assert.Contains("<string>msv1_0</string>", Lsa());
            Assert.DoesNotContain("wvauth", Lsa());
        }

        [Fact]
        public void MissingLsaKeyFailsWithEventLogEntry()
        {
            Directory.Delete(Path.Combine(Registry, "LocalMachine/system"), true);

            Assert.NotEqual(0, Run("/Commit"));
            Assert.NotEqual(0, Run("/Uninstall"));

            string events = EventLogText();
            Assert.Contains("Source: Contoso Authentication Manager Installer", events);
            Assert.Contains("Exception throw when writing Auth Package to registry", events);
            Assert.Contains("Exception thrown when unregistering auth package", events);
        }

        [Fact]
        public void BrokenPolicyFileIsLoggedAndCommitGoesOn()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PolicyFile));
            File.WriteAllText(PolicyFile, "<configuration>");

            Assert.Equal(0, Run("/Commit"));
            Assert.True(File.Exists(PolicyFile));

            string log = File.ReadAllText(LogFile);
            Assert.Contains("Exception throw when running PolicyConversion", log);
            Assert.Contains("<-- AMCommit()", log);
            Assert.Contains("Exception throw when running PolicyConversion", EventLogText());
        }
    }
}
