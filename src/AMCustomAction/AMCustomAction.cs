using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Collections;
using WizardLauncherCOMLib;

namespace AuthManager
{
    class AMCustomAction
    {
	private const string LOG_FILENAME = "contoso_install_log.txt";

        private const string UCSPLUS_APPNAME = "Contoso UCSPlus";

        static string EventSource = "Contoso Authentication Manager Installer";

        static string EventLogSection = "Application";

        static string EventMachine = ".";

        static string TargetDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                                        "\\Contoso Ltd\\Authentication Manager\\";

        static string CompanyDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                        "\\Contoso Ltd\\";

        static string TargetDirLog = CompanyDataDir + "AuthManager\\";

        static string EnrollmentAgentSid = "S-1-5-32-544";

        static EventLog ELog;

        static WizardLauncherCOMLib.StartWizardClass wlc = null;

        static void Main(string[] args)
        {
            if (!EventLog.SourceExists(EventSource, EventMachine))
            {
                EventLog.CreateEventSource(
                    EventSource, EventLogSection);
            }
            ELog = new EventLog(EventLogSection, EventMachine, EventSource);

            if (args.Length > 0)
            {
                if (!Directory.Exists(CompanyDataDir))
                    Directory.CreateDirectory(CompanyDataDir);
                if (!Directory.Exists(TargetDirLog))
                    Directory.CreateDirectory(TargetDirLog);

		Trace.Init(TargetDirLog + LOG_FILENAME);
                Trace.Write("TargetDir = {0}", TargetDirLog);
                if (args.Length > 2)
                {
                    EnrollmentAgentSid = args[2];
                    Trace.Write("EnrollmentAgentSid = {0}", EnrollmentAgentSid);
                }
                switch (args[0])
                {
                    case "/Install":
                        AMInstall();
                        break;

                    case "/Rollback":
                        AMRollback();
                        break;

                    case "/Commit":
                        AMCommit();
                        break;

                    case "/Uninstall" :
                        AMUninstall();
                        break;
                }
            }
        }
        public static void AMInstall()
        {
            Trace.Enter("AMInstall()");

            Trace.Exit("AMInstall()");
        }

        public static void AMCommit() 
        {
            Trace.Enter("AMCommit()");
            // 1.Registry
            RegisterAuthPackage();

            CheckAndRemoveEnrollShortcut();
            // 2. Shortcut
            CreateUEWShortcut();
            ConvertPolicy();
            Trace.Exit("AMCommit()");
        }
        
        public static void AMRollback()
        {
            Trace.Enter("AMRollback()");

            Trace.Exit("AMRollback()");
        }

        public static void AMUninstall()
        {
            Trace.Enter("AMUninstall()");
            RemoveUEWShortcut();
            UnRegisterAuthPackage();
            Trace.Exit("AMUninstall()");
        }
        private static void RegisterGina()
        {
            Trace.Enter("AM.RegisterGina()");
            try
            {
                // Get the registry
                RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey software = localMachine.OpenSubKey("SOFTWARE");
                RegistryKey microsoft = software.OpenSubKey("Microsoft");
                RegistryKey windowsNT = microsoft.OpenSubKey("Windows NT");
                RegistryKey currentVersion = windowsNT.OpenSubKey("CurrentVersion");
                RegistryKey winlogon = currentVersion.OpenSubKey("Winlogon", true);
                winlogon.SetValue("GinaDLL", "contosoGina.dll");
            }
            catch (Exception ex)
            {
                ELog.WriteEntry("Exception throw when writing GINA to registry: " +
                    ex.Message, EventLogEntryType.Error);
                throw;
            }
            Trace.Exit("AM.RegisterGina()");
        }

        private static void RegisterAuthPackage()
        {
            Trace.Enter("AM.RegisterAuthPackage()");
            try
            {
                // Get the registry
                RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey system = localMachine.OpenSubKey("SYSTEM");
                RegistryKey currentControlSet = system.OpenSubKey("CurrentControlSet");
                RegistryKey control = currentControlSet.OpenSubKey("Control");
                RegistryKey lsa = control.OpenSubKey("Lsa", true);
                // Get previously registered Auth Packages
                String[] authPackages = lsa.GetValue("Authentication Packages") as String[];
                // Check if our package already registered
                bool alreadyRegistered = false;
                foreach (String package in authPackages)
                {
                    if (package == "wvauth")
                    {
                        alreadyRegistered = true;
                    }
                }
                if (!alreadyRegistered)
                {
                    String[] newAuthPackages = new String[authPackages.Length + 1];
                    authPackages.CopyTo(newAuthPackages, 0);
                    newAuthPackages[authPackages.Length] = "wvauth";
                    lsa.SetValue("Authentication Packages", newAuthPackages);
                }
            }
            catch (Exception ex)
            {
                ELog.WriteEntry("Exception throw when writing Auth Package to registry: " +
                    ex.Message, EventLogEntryType.Error);
                throw;
            }
            Trace.Exit("AM.RegisterAuthPackage()");
        }

        private static void UnRegisterGina()
        {
            Trace.Enter("AM.UnRegisterGina()");
            try
            {
                // Get the registry
                RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey software = localMachine.OpenSubKey("SOFTWARE");
                RegistryKey microsoft = software.OpenSubKey("Microsoft");
                RegistryKey windowsNT = microsoft.OpenSubKey("Windows NT");
                RegistryKey currentVersion = windowsNT.OpenSubKey("CurrentVersion");
                RegistryKey winlogon = currentVersion.OpenSubKey("Winlogon", true);
                winlogon.DeleteValue("GinaDLL", false);
            }
            catch (Exception ex)
            {
                ELog.WriteEntry("Exception throw when unregistering GINA: " +
                    ex.Message, EventLogEntryType.Error);
            }
            Trace.Exit("AM.UnRegisterGina()");
        }

        private static void UnRegisterAuthPackage()
        {
            Trace.Enter("AM.UnRegisterAuthPackage()");
            try
            {
                // Get the registry
                RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey system = localMachine.OpenSubKey("SYSTEM");
                RegistryKey currentControlSet = system.OpenSubKey("CurrentControlSet");
                RegistryKey control = currentControlSet.OpenSubKey("Control");
                RegistryKey lsa = control.OpenSubKey("Lsa", true);
                // Get registered Auth Packages
                String[] authPackages = lsa.GetValue("Authentication Packages") as String[];
                ArrayList newAuthPackages = new ArrayList();
                foreach (String package in authPackages)
                {
                    if (package != "wvauth")
                    {
                        newAuthPackages.Add(package);
                    }
                }
                lsa.SetValue("Authentication Packages",
                    newAuthPackages.ToArray(Type.GetType("System.String")) as String[]);
            }
            catch (Exception ex)
            {
                ELog.WriteEntry("Exception thrown when unregistering auth package: " +
                    ex.Message, EventLogEntryType.Error);
                throw;
            }
            Trace.Exit("AM.UnRegisterAuthPackage()");
        }

        private static void InstallBioLSP()
        {
            Trace.Enter("AM.InstallBioLSP()");
            try
            {
                string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string targetDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                targetDir += "\\Contoso Ltd\\Authentication Manager";
                string lspDllPath = sysDir + "\\biolsp.dll";
                string prevWorkDir = Environment.CurrentDirectory;
                Environment.CurrentDirectory = targetDir;
                Process proc = new Process();
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.FileName = "biolsp-installer.exe";
                proc.StartInfo.Arguments = "-i -o contoso -n \"Contoso Kerberos LSP\" -d " +
                    lspDllPath;
                proc.StartInfo.WorkingDirectory = targetDir;
                Trace.Write("> {0} {1}", proc.StartInfo.FileName, proc.StartInfo.Arguments);
                proc.Start();
                proc.WaitForExit();
                Trace.Write(proc.StandardOutput.ReadToEnd());
                Environment.CurrentDirectory = prevWorkDir;
            }
            catch (Exception ex)
            {
                Trace.Write("Exception throw when installing BioLSP: " +
                    ex.Message, EventLogEntryType.Error);
                ELog.WriteEntry("Exception throw when installing BioLSP: " +
                    ex.Message, EventLogEntryType.Error);
            }
            Trace.Exit("AM.InstallBioLSP()");
        }

        private static void UninstallBioLSP()
        {
            Trace.Enter("AM.UninstallBioLSP()");
            try
            {
                string sysDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
                string targetDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                targetDir += "\\Contoso Ltd\\Authentication Manager";
                string lspDllPath = sysDir + "\\biolsp.dll";
                string prevWorkDir = Environment.CurrentDirectory;
                Environment.CurrentDirectory = targetDir;
                Process proc = new Process();
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.FileName = "biolsp-installer.exe";
                proc.StartInfo.Arguments = "-r contoso";
                proc.StartInfo.WorkingDirectory = targetDir;
                Trace.Write("> {0} {1}", proc.StartInfo.FileName, proc.StartInfo.Arguments);
                proc.Start();
                proc.WaitForExit();
                Trace.Write(proc.StandardOutput.ReadToEnd());
                Environment.CurrentDirectory = prevWorkDir;
            }
            catch (Exception ex)
            {
                Trace.Write("Exception throw when installing BioLSP: " +
                    ex.Message, EventLogEntryType.Error);
                ELog.WriteEntry("Exception throw when installing BioLSP: " +
                    ex.Message, EventLogEntryType.Error);
            }
            Trace.Exit("AM.UninstallBioLSP()");
        }

        private static void CheckAndRemoveEnrollShortcut()
        {
            Trace.Enter("AM.CheckAndRemoveEnrollShortcut()");
            bool isUpekPresent = false;
            bool isVista = false;
            string path = "";

            if (Environment.OSVersion.Platform == PlatformID.Win32NT &&
                Environment.OSVersion.Version.Major > 5)
            {
                // This is Vista or higher
                isVista = true;
            }

            try
            {
                wlc = new WizardLauncherCOMLib.StartWizardClass();
            }
            catch (System.Runtime.InteropServices.COMException ce)
            {
                wlc = null;
                Trace.Write("Exception while creating WizardLauncherCOM instance: " +
                            ce.Message, EventLogEntryType.Error);
            }
            if (wlc != null)
            {
                try
                {
                    isUpekPresent = wlc.IsUpekSensorPresent();
                    if (!isUpekPresent)
                    {
                        Trace.Write("Upek not present!");
                    }
                }
                catch (Exception ex)
                {
                    Trace.Write("Exception while calling WizardLauncherCOM: " + ex.Message,
                                EventLogEntryType.Error);
                    Trace.Exit("AM.CheckAndRemoveEnrollShortcut()");
                    return;
                }

                if (isUpekPresent)
                {
                    Trace.Write("This is machine with Upek sensor. Link is not removed.");
                }
                else
                {
                    try
                    {
                        path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                        if (!isVista)
                        {
                            int index = path.LastIndexOf(Path.DirectorySeparatorChar);
                            path = path.Substring(0, index);
                            path += @"\Start Menu\Programs\Security by Contoso\Enroll Fingerprints.lnk";
                        }
                        else
                        {
                            path += @"\Microsoft\Windows\Start Menu\Programs\Security by Contoso\Enroll Fingerprints.lnk";
                        }

                        Trace.Write(path);
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                            Trace.Write("Link to self-enrollment wizard is deleted.");
                        }
                        else
                        {
                            Trace.Write("Link to self-enrollment wizard doesn't exist." +
                            "No further action.");
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.Write("Exception while deleting link: " + e.Message,
                                    EventLogEntryType.Error);
                        Trace.Exit("AM.CheckAndRemoveEnrollShortcut()");
                        return;
                    }
                }
            }
            Trace.Exit("AM.CheckAndRemoveEnrollShortcut()");
        }

        private static void CreateUEWShortcut()
        {
            // Create shortcut in the install directory
            string targetDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            targetDir += "\\Contoso Ltd\\Authentication Manager";

            IWshRuntimeLibrary.WshShellClass shell = new IWshRuntimeLibrary.WshShellClass();
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(targetDir + "\\Universal Enrollment Wizard.lnk");

            shortcut.TargetPath = targetDir + "\\UEW.exe";
            shortcut.WorkingDirectory = targetDir;
            shortcut.Description = "Start Universal Enrollment Wizard";
            shortcut.Arguments = "--config uew.xml";

            shortcut.Save();
        }

        private static void RemoveUEWShortcut()
        {
            string targetDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            targetDir += "\\Contoso Ltd\\Authentication Manager";
            string shortcutPath = targetDir + "\\Universal Enrollment Wizard.lnk";
            if (File.Exists(shortcutPath))
            {
                File.Delete(shortcutPath);
            }
        }

        private static void ConvertPolicy()
        {
            Trace.Enter("AM.ConvertPolicy()");
            try
            {
                String policy = String.Empty;
                RegistryKey hklm = Registry.LocalMachine;
                hklm = hklm.CreateSubKey(@"SOFTWARE\Policies\Contoso Ltd\Authentication Manager");
                object val = hklm.GetValue("LocalLogonPolicy");

                if (val != null)
                {
                    policy = val.ToString();
                    if (policy.Length != 0)
                    {
                        Trace.Write("Policy found in registry, no conversion needed.");
                        return;
                    }
                }

                string AppConfigFilePath = CompanyDataDir + @"Authentication Manager\AuthenticationManager.exe.config";
                
                if (!File.Exists(AppConfigFilePath))
                {
                    Trace.Write("Policy file not found in " + AppConfigFilePath);
                    return;
                }
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                XPathDocument xpathDoc;
                using (XmlReader reader = XmlReader.Create(AppConfigFilePath, readerSettings))
                {
                    xpathDoc = new XPathDocument(reader);
                }
                XPathNavigator xpathNavigator = xpathDoc.CreateNavigator();
                XPathNodeIterator appSettings = xpathNavigator.Select("configuration/appSettings/add");
                while (appSettings.MoveNext())
                {
                    string key = appSettings.Current.GetAttribute("key", String.Empty);
                    policy = appSettings.Current.GetAttribute("value", String.Empty);
                    if (key.Equals("LogonPolicy") && (policy.Length != 0))
                    {
                        break;
                    }
                    else
                        policy = String.Empty;
                }
                
                if (String.IsNullOrEmpty(policy))
                {
                    Trace.Write("No Logon policy found in policy file:" + AppConfigFilePath);
                    return;
                }
                
                hklm.SetValue("LocalLogonPolicy", policy);
                File.Delete(AppConfigFilePath);
            }
            catch (Exception e)
            {
                Trace.Write("Exception throw when running PolicyConversion: " +
                    e.Message, EventLogEntryType.Error);
                ELog.WriteEntry("Exception throw when running PolicyConversion: " +
                    e.Message, EventLogEntryType.Error);
            }
            Trace.Exit("AM.ConvertPolicy()");
        }

    }
}
