/*
 * Carries out one setup phase (preinstall, install, preuninstall or uninstall), chosen by an
 * Action argument among Key=Value command-line arguments, and returns 0 on success or 1 after
 * logging the error and showing a message box. Preinstall copies optional settings and license
 * files from SourceDir into a per-product temp folder. Install then validates a license key
 * through the native CGO_INST library, builds an ordered queue of InstallAction steps and runs
 * them, undoing the completed ones newest-first if any step throws. Uninstall refuses to proceed
 * while the application or another named process is running, stops the PwsSvc service, and then
 * undoes the same queue backwards, continuing past failures. The license edition must be loaded
 * before GetInstallQueue runs, because it decides which steps join the queue. Each phase appends
 * timestamped lines to a per-user log file.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Galsarel.Workgroup.CustomInstall.Properties;
using System.ServiceProcess;

namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// Chosen from the Action argument. Preinstall and Install get the install or repair error
    /// caption; Preuninstall and Uninstall get the uninstall caption.
    /// </summary>
    public enum InstallType
    {
        Preinstall,
        Install,
        Preuninstall,
        Uninstall
    }

    /// <summary>
    /// Holds the parameters and state of one run. Each InstallAction step is given this instance
    /// and reads properties from it, such as TargetDir, LicenseKey and the edition flags.
    /// </summary>
    public class CustomInstall
    {
        /// <summary>
        /// These four files are copied by PerformPreinstall only if they exist in SourceDir.
        /// LicenseKeyTxt is also the file LoadLicenseKey falls back to reading.
        /// </summary>
        public const string GalsarelIni = "Galsarel.ini";
        public const string GalsarelSetupIni = "GalsarelSetup.ini";
        public const string ConfigXml = "Config.xml";
        public const string LicenseKeyTxt = "LicenseKey.txt";

        public const string AppName = "Galsarel";
        private const string CompanyName = "Galsarel Networks";
        private const string ShortAppName = "Galsarel";

        /// <summary>
        /// The application's key in HKLM, shared by LoadIniFile and WriteTrialInstallDate.
        /// </summary>
        public const string AppRegistryKey = @"Software\" + CompanyName + @"\" + ShortAppName;

        /// <summary>
        /// The log goes to a folder chain under the user's roaming application data; LogFilePath
        /// builds that path once and caches it.
        /// </summary>
        private const string LogFileFolder = "Log Files";
        private const string LogFileName = "InstallLog.txt";
        private string m_LogFilePath;

        /// <summary>
        /// Parsed command-line parameters. Keys compare ignoring case, so "targetdir=X" and
        /// "TargetDir=Y" are the same key, and the later argument wins.
        /// </summary>
        private Dictionary<String, String> m_Parameters;
        private InstallType m_InstallType;
        private String m_ProductCode;
        private String m_TargetDir;
        private String m_SourceDir;
        /// <summary>
        /// Set only in install and preinstall runs, when the Installed parameter has a non-empty
        /// value. Uninstall phases therefore always see IsRepair as false.
        /// </summary>
        private Boolean m_IsRepair;
        /// <summary>
        /// Set only in uninstall and preuninstall runs, when the Upgrading parameter has a
        /// non-empty value.
        /// </summary>
        private Boolean m_IsUpgrade;
        /// <summary>
        /// Taken from the Edition parameter. It is TeamSync only for that exact word, ignoring
        /// case; any other value, or none, gives Workgroup.
        /// </summary>
        private AppEdition m_InstallEdition;
        /// <summary>
        /// Filled from the native key decode in LoadLicenseKey. It stays Unknown if no key is read
        /// or the native call rejects the key.
        /// </summary>
        private AppEdition m_LicenseEdition;
        private String m_UILicenseKey;
        /// <summary>
        /// Holds the trimmed key, stored only after both the native check and the TeamSync match
        /// succeed; it stays null otherwise.
        /// </summary>
        private String m_LicenseKey;
        /// <summary>
        /// Built lazily by the TempDir property once ProductCode is known.
        /// </summary>
        private String m_TempDir;


        /// <summary>
        /// The process exit code is DoInstall's result: 0 for success, 1 for any caught failure.
        /// </summary>
        public static Int32 Main(String[] args)
        {
            CustomInstall installer = new CustomInstall();
            return installer.DoInstall(args);
        }


        private CustomInstall()
        {
            // The case-insensitive comparer lets parameter lookups such as "TargetDir" match any
            // casing passed on the command line.
            m_Parameters = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            m_LicenseEdition = AppEdition.Unknown;
        }


        /// <summary>
        /// Parses the arguments, dispatches on the phase, and turns any exception into a logged
        /// error, a message box and a return value of 1. Parameter errors are thrown as
        /// InstallException and so show their own text.
        /// </summary>
        private Int32 DoInstall(String[] args)
        {
            Int32 retval = 0;

            try
            {
                LogMessage("CustomInstall started up");

                InitializeParameters(args);
                LogParameters();

                switch (m_InstallType)
                {
                    case InstallType.Preinstall:
                        PerformPreinstall();
                        break;

                    case InstallType.Install:
                        PerformInstall();
                        break;

                    case InstallType.Uninstall:
                        PerformUninstall();
                        break;

                    case InstallType.Preuninstall:
                        PerformPreuninstall();
                        break;

                    default:
                        throw new InstallException("Unexpected install type");
                }

                // The temp folder is removed only after a successful non-repair Install;
                // preinstall leaves it in place for the install phase to read. An exception skips
                // this step, so the folder is left behind.
                if (m_InstallType == InstallType.Install && !IsRepair)
                {
                    RemoveTempFiles();
                }
            }
            catch (InstallException ex)
            {
                LogMessage("Exception occurred: " + ex);

                String message = ex.Message;
                // When the cause is a Win32Exception, its system message is appended after the
                // localized label so the user sees the operating system's reason.
                if (ex.InnerException != null && ex.InnerException is Win32Exception && ex.InnerException.Message != null)
                {
                    message = message + " " + Resources.Msg_System_Error_Message + " " + ex.InnerException.Message;
                }

                MessageBox.Show(message, GetErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                retval = 1;
            }
            catch (Exception ex)
            {
                LogMessage("Exception occurred: " + ex);
                // Any other exception type is prefixed with the generic unexpected-error text.
                MessageBox.Show(Resources.Error_Unexpected + ": " + ex.Message, GetErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                retval = 1;
            }

            if (retval == 0)
            {
                LogMessage("CustomInstall completed successfully");
            }

            // A null message writes a blank line, separating this run from the next in the log on
            // success and failure alike.
            LogMessage(null);

            return retval;
        }


        /// <summary>
        /// Deletes TempDir recursively. A failure, such as a file still held open, is only logged
        /// and does not change the exit code.
        /// </summary>
        private void RemoveTempFiles()
        {
            try
            {
                Directory.Delete(TempDir, true);
            }
            catch (Exception ex)
            {
                LogMessage("Exception occurred while removing temp files: " + ex);
            }
        }


        /// <summary>
        /// Defaults to the uninstall caption. Install phases switch to the install caption, or to
        /// the repair caption when Installed was passed.
        /// </summary>
        private String GetErrorCaption()
        {
        String caption = Resources.Error_Uninstall_Failed;
            if (InstallType == InstallType.Install || InstallType == InstallType.Preinstall)
            {
                caption = Resources.Error_Install_Failed;
                if (IsRepair)
                {
                    caption = Resources.Error_Repair_Failed;
                }
            }

            return caption;
        }


        private void PerformPreinstall()
        {
            // Repair skips the copy because in a repair LoadLicenseKey reads from TargetDir rather
            // than TempDir.
            if (!IsRepair)
            {
                LogMessage("Copying files from source dir to temp dir");

                try
                {
                    if (!Directory.Exists(TempDir))
                    {
                        Directory.CreateDirectory(TempDir);
                    }

                    String[] fileNames = new String[] { GalsarelIni, GalsarelSetupIni, ConfigXml, LicenseKeyTxt };
                    foreach (String fileName in fileNames)
                    {
                        String sourceFile = Path.Combine(SourceDir, fileName);
                        String targetFile = Path.Combine(TempDir, fileName);
                        if (File.Exists(sourceFile))
                        {
                            // Any copy left from an earlier run is deleted before copying with
                            // overwrite enabled, so the temp folder always reflects SourceDir.
                            if (File.Exists(targetFile))
                            {
                                File.Delete(targetFile);
                            }
                            File.Copy(sourceFile, targetFile, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("Exception occurred while copying files: " + ex);
                    // The underlying exception goes only to the log; the user sees the generic
                    // copy-failed message.
                    throw new InstallException(Resources.Error_Copy_Files_Failed);
                }

                LogMessage("Copied files successfully");
            }
        }
   

        /// <summary>
        /// Fills msg with at most bufSize ANSI characters of the native library's last error text.
        /// </summary>
        [DllImport("CGO_INST_Rel.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 CGO_INST_getLastErrorMsg(StringBuilder msg, Int32 bufSize);

        /// <summary>
        /// The key is marshalled as an ANSI string. A return value of 0 means the key was rejected;
        /// otherwise edition holds a number that is cast to AppEdition.
        /// </summary>
        [DllImport("CGO_INST_Rel.dll", CharSet=CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 CGO_INST_loadInfo(String key, out Int32 edition);


        private void PerformInstall()
        {
        	// A repair reads the key file from TargetDir and ignores any UILicenseKey. A fresh
        	// install prefers the UI key and falls back to TempDir.
        	if (IsRepair)
        	{
        		if (!LoadLicenseKey(false))
                {
                    throw new InstallException(Resources.Error_Repair_Invalid_License_Key);
        		}
        	}
            else if (!LoadLicenseKey(true))
            {
                throw new InstallException(Resources.Error_Invalid_License_Key);
            }


            // The queue is built only after the license is loaded, because the trial and
            // edition-specific steps depend on LicenseEdition.
            List<InstallAction> installQueue = GetInstallQueue();
            List<InstallAction> rollbackQueue = new List<InstallAction>();

            foreach (InstallAction installAction in installQueue)
            {
                LogMessage(installAction.Description + ": installing");

                try
                {
                    installAction.Install();
                    // Inserting at the front keeps the rollback list newest-first. For steps A, B,
                    // C where C throws, B then A are undone; C itself is not undone.
                    rollbackQueue.Insert(0, installAction);
                    LogMessage(installAction.Description + ": installed successfully");
                }
                catch (Exception ex)
                {
                    LogMessage("Exception occurred, rolling back");
                    RollbackInstall(rollbackQueue);
                    LogMessage("Rollback completed");
                    // After rollback the exception is rethrown, so DoInstall reports the failure
                    // and returns 1.
                    throw ex;
                }
                
            }
        }

        /// <summary>
        /// Any exception while opening the DLL is reported as file-in-use, not only a sharing
        /// violation. A missing DLL passes the check.
        /// </summary>
        private void CheckUserMonitorInUse()
        {
            //Attempt to open the user monitor dll with exclusive rights to see if the file is in use.
            //If file is in use, access will be denied.
            try
            {
                String path = Path.Combine(TargetDir, "CGO_UserMonitor.dll");
                if (File.Exists(path))
                {
                    using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                }
            }
            catch (Exception)
            {
                throw new InstallException(Resources.Error_File_In_Use);
            }
        }


        /// <summary>
        /// Only the current user's Run key is touched, and it is opened writable. If the key is
        /// missing, nothing is done.
        /// </summary>
        public void RemoveLaunchOnStartup()
        {
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (registryKey != null)
                {
                    // The value name must match "Galsarel Networks - Galsarel" exactly. Passing
                    // false means a missing value is not an error.
                    registryKey.DeleteValue(CustomInstall.CompanyName + " - " + ShortAppName, false);
                }
            }
        }

        /// <summary>
        /// Each undo is tried in the order given, newest first. A failing undo is logged and the
        /// remaining undos still run.
        /// </summary>
        private void RollbackInstall(List<InstallAction> rollbackQueue)
        {
            foreach (InstallAction installAction in rollbackQueue)
            {
                LogMessage(installAction.Description + ": rolling back");

                try
                {
                    installAction.Uninstall();
                    LogMessage(installAction.Description + ": rolled back successfully");
                }
                catch (Exception ex)
                {
                    LogMessage("Exception while rolling back: " + ex);
                }
            }
        }

        /// <summary>
        /// A failure here is logged but never thrown, so this phase always reports success.
        /// </summary>
        private void PerformPreuninstall()
        {
            LogMessage("Removing 'Launch on Windows startup' registry value");
            Boolean exceptionOccurred = false;
            try
            {
                RemoveLaunchOnStartup();
            }
            catch (Exception ex)
            {
                exceptionOccurred = true;
                LogMessage("Exception occurred: " + ex);
            }

            if (!exceptionOccurred)
            {
                LogMessage("Successfully removed 'Launch on Windows startup' registry value");
            }
        }

        private void PerformUninstall()
        {
            // Loads the edition from the installed key file so the trial and edition-specific
            // steps join the queue. If the file is missing or the native call rejects the key,
            // LicenseEdition stays Unknown, those steps are left out, and the uninstall still
            // proceeds.
            LoadLicenseKey(false);

            // These guards run before any step, so a running process or a locked DLL aborts the
            // uninstall with nothing removed.
            EnsureProcessesNotRunning();
            CheckUserMonitorInUse();
            StopGalsarelAdminService();

            //Now uninstall
            List<InstallAction> installQueue = GetInstallQueue();

            // Steps are walked in reverse install order. A failing step is logged and the
            // remaining steps still run.
            for (Int32 i = installQueue.Count - 1; i >= 0; i--)
            {
                InstallAction installAction = installQueue[i];
                LogMessage(installAction.Description + ": uninstalling");

                try
                {
                    installAction.Uninstall();
                    LogMessage(installAction.Description + ": uninstalled successfully");
                }
                catch (Exception ex)
                {
                    LogMessage("Exception occurred: " + ex);
                    continue;
                }
            }

        }


        private void StopGalsarelAdminService()
        {
            // Only stops the service if the running PwsSvc executable lives in TargetDir, and
            // waits for it to finish stopping before its files are removed.
            if (CheckProcessRunning(TargetDir, "PwsSvc"))
            {
                ServiceController sc = new ServiceController("PwsSvc");
                sc.Stop();
                // If the service has not stopped within 30 seconds, WaitForStatus throws a timeout
                // exception. That exception reaches DoInstall's general handler and fails the
                // uninstall.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
            
        }


        private void EnsureProcessesNotRunning()
        {
            // The application counts as running only if it runs from TargetDir. The second process
            // is checked by name alone, wherever it runs from.
            if (CheckProcessRunning(TargetDir, "Galsarel"))
            {
                throw new InstallException(Resources.Error_Application_Still_Running);
            }

            if (CheckProcessRunning(null, "Outlook"))
            {
                throw new InstallException(Resources.Error_Outlook_Still_Running);
            }
        }

        /// <summary>
        /// Returns true if a process with the given name is running. When installDir is given, the
        /// process must also run from installDir\procName.exe.
        /// </summary>
        private Boolean CheckProcessRunning(String installDir, String procName)
        {
            // GetProcessesByName expects a name without an extension, so "PwsSvc.exe" is reduced
            // to "PwsSvc".
            if (procName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                procName = procName.Substring(0, procName.Length - ".exe".Length);
            }
            
            Process[] processes = Process.GetProcessesByName(procName);

            if (installDir == null)
            {
                if (processes.Length > 0)
                {
                    return true;
                }

                return false;
            }
            else
            {
                // The match is an exact string comparison that ignores case. With TargetDir
                // "C:\App", only "C:\App\PwsSvc.exe" matches; a short-name or otherwise
                // differently spelled path does not.
                String processPath = Path.Combine(installDir, procName + ".exe");
                foreach (Process process in processes)
                {
                    // MainModule throws for processes this one cannot inspect, such as those of
                    // other users or of different bitness, or ones that have exited; such a
                    // process is skipped.
                    ProcessModule mainModule;
                    try
                    {
                        mainModule = process.MainModule;
                    }
                    catch (Win32Exception)
                    {
                        continue;
                    }
                    catch (InvalidOperationException)
                    {
                        continue;
                    }

                    if (mainModule != null)
                    {
                        String path = mainModule.FileName;
                        if (path != null)
                        {
                            if (String.Compare(processPath, path, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Reinstalls each step in the order given. Failures are logged and the remaining steps
        /// still run.
        /// </summary>
        private void RollbackUninstall(List<InstallAction> rollbackQueue)
        {
            foreach (InstallAction installAction in rollbackQueue)
            {
                LogMessage(installAction.Description + ": reinstalling");

                try
                {
                    installAction.Install();
                    LogMessage(installAction.Description + ": reinstalled successfully");
                }
                catch (Exception ex)
                {
                    LogMessage("Exception while reinstalling: " + ex);
                }
            }
        }


        /// <summary>
        /// List order is install order, and uninstall walks the list backwards. Which steps join
        /// depends on IsRepair, InstallType, IsUpgrade and LicenseEdition, so LoadLicenseKey must
        /// run first.
        /// </summary>
        private List<InstallAction> GetInstallQueue()
        {
            List<InstallAction> installQueue = new List<InstallAction>();

            if (!IsRepair)
            {
                installQueue.Add(new InstallLicenseKey(this));
            }

            // True only for NT version 5.1.
            if (IsWinXP())
            {
                installQueue.Add(new InstallNdisuio(this));
                installQueue.Add(new AllowInboundBroadcastTraffic(this));
            }

            installQueue.Add(new RegisterGalsarelAdmin(this));

            // Added only on fresh installs. Because IsRepair is false in uninstall runs, the step
            // is also queued there whenever the license is a trial edition.
            if (!IsRepair && IsTrialEdition)
            {
                installQueue.Add(new WriteTrialInstallDate(this));
            }

            if (IsNotesEdition)
            {
                installQueue.Add(new RegisterNORS(this));
            }

            installQueue.Add(new ConfigureFirewall(this));

            // Added only on fresh installs, never on uninstall.
            if (this.InstallType==InstallType.Install && !IsRepair)
            {
                installQueue.Add(new LoadIniFile(this));
            }

            // Added only when uninstalling without the Upgrading parameter.
            if (InstallType == InstallType.Uninstall && !IsUpgrade)
            {
                installQueue.Add(new CreateCVU(this));
            }

            if (!IsRepair)
            {
                installQueue.Add(new CopyConfigFiles(this));
            }

            return installQueue;
        }


        /// <summary>
        /// Returns true and stores m_LicenseKey only when the key decodes and its TeamSync status
        /// matches the installer's edition. Any failure is logged and returns false.
        /// </summary>
        private Boolean LoadLicenseKey(Boolean useUI)
        {
            String key = null;
            
            if (useUI)
                key = UILicenseKey;

            // InitializeParameters already turns a whitespace-only UILicenseKey into null, so such
            // a value also falls back to the file.
            if (key == null || key.Length == 0)
            {
                try
                {
                    String directory = TempDir;
                    // Fresh installs read from TempDir, where preinstall copied the file;
                    // uninstall, preuninstall and repair read from TargetDir. Read errors are
                    // swallowed and leave key null.
                    if (InstallType == InstallType.Uninstall || InstallType == InstallType.Preuninstall || IsRepair)
                    {
                        directory = TargetDir;
                    }

                    using (StreamReader reader = new StreamReader(Path.Combine(directory, LicenseKeyTxt)))
                    {
                        // Only the first line is read. An empty file yields null, which is logged
                        // as a missing key.
                        key = reader.ReadLine();
                    }
                }
                catch (Exception)
                {
                }
            }

            if (key == null)
            {
                LogMessage("Missing license key");
                return false;
            }

            key = key.Trim();
            Int32 edition;
            Int32 success = CGO_INST_loadInfo(key, out edition);
            if (success == 0)
            {
                LogMessage("License key error: " + GetLastInstErrorMsg());
                return false;
            }

            // The edition is stored before the match check, so it stays set even when that check
            // then fails.
            LicenseEdition = (AppEdition)edition;
            // The match is strict only for TeamSync. A Workgroup installer accepts a license of
            // edition 10 or 12, but rejects one that decodes to 11 (TeamSync), and a TeamSync
            // installer rejects any other edition.
            if ((InstallEdition == AppEdition.TeamSync && LicenseEdition != AppEdition.TeamSync) ||
                (LicenseEdition == AppEdition.TeamSync && InstallEdition != AppEdition.TeamSync))
            {
                LogMessage("License edition does not match installer edition");
                return false;
            }

            m_LicenseKey = key;
            return true;
        }


        /// <summary>
        /// Fills m_Parameters, then checks the required keys for the phase and derives the type,
        /// repair, upgrade and edition flags.
        /// </summary>
        private void InitializeParameters(String[] args)
        {
            foreach (String arg in args)
            {
                // RemoveEmptyEntries shapes the parse. "A=b" gives key A with value b; "A=" gives
                // A with a null value; "A=b=c" keeps only b; "=x" yields key x with a null value.
                // Keys are not trimmed, and values are trimmed.
                String[] bits = arg.Split(new Char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                if (bits.Length > 0)
                {
                    String key = bits[0];

                    String value = null;

                    if (bits.Length > 1)
                    {
                        value = bits[1].Trim();
                        if (value.Length == 0)
                        {
                            value = null;
                        }
                    }

                    m_Parameters[key] = value;
                }
            }

            // TargetDir is required in every phase.
            m_Parameters.TryGetValue("TargetDir", out m_TargetDir);
            if (m_TargetDir == null)
            {
                throw new InstallException("Missing 'TargetDir' parameter");
            }

            #region Action

            String action = null;
            m_Parameters.TryGetValue("Action", out action);
            if (action == null)
            {
                throw new InstallException("Missing 'Action' parameter");
            }

            // Invariant-culture lowercasing makes the Action match independent of case and locale.
            switch (action.ToLower(CultureInfo.InvariantCulture))
            {
                case "install":
                    m_InstallType = InstallType.Install;
                    String installed = null;
                    m_Parameters.TryGetValue("Installed", out installed);
                    // A non-empty Installed value marks a repair. Passing "Installed=" leaves the
                    // value null, so the run is not a repair.
                    if (installed != null)
                    {
                        m_IsRepair = true;
                    }
                    break;

                case "uninstall":
                    m_InstallType = InstallType.Uninstall;
                    String upgrading = null;
                    m_Parameters.TryGetValue("Upgrading", out upgrading);
                    if (upgrading != null)
                    {
                        m_IsUpgrade = true;
                    }
                    break;
                
                case "preuninstall":
                    m_InstallType = InstallType.Preuninstall;

                    String upgrading2 = null;
                    m_Parameters.TryGetValue("Upgrading", out upgrading2);
                    if (upgrading2 != null)
                    {
                        m_IsUpgrade = true;
                    }

                    break;

                case "preinstall":
                    m_InstallType = InstallType.Preinstall;
                    String installed2 = null;
                    m_Parameters.TryGetValue("Installed", out installed2);
                    if (installed2 != null)
                    {
                        m_IsRepair = true;
                    }
                    break;
                    
                default:
                    throw new InstallException("Invalid install action: " + action);
            }

            m_Parameters.TryGetValue("ProductCode", out m_ProductCode);

            // ProductCode is required only in the install phases, where TempDir is built from it.
            if (m_ProductCode == null)
            {
                if (m_InstallType == InstallType.Preinstall || m_InstallType == InstallType.Install)
                {
                    throw new InstallException("Missing 'ProductCode' parameter");
                }
            }

            

            
            #endregion
            



            // this is only set for Install type
            m_Parameters.TryGetValue("SourceDir", out m_SourceDir);
            // SourceDir is required only for a fresh preinstall or install.
            if (m_SourceDir == null)
            {
                if (m_InstallType == InstallType.Install || m_InstallType == InstallType.Preinstall)
                {
                    if (!m_IsRepair)
                    {
                        throw new InstallException("Missing 'SourceDir' parameter");
                    }
                }
            }



            // Optional
            String edition = null;
            m_Parameters.TryGetValue("Edition", out edition);
            if (edition != null && edition.Equals("TeamSync", StringComparison.OrdinalIgnoreCase))
            {
                m_InstallEdition = AppEdition.TeamSync;
            }
            else
            {
                m_InstallEdition = AppEdition.Workgroup;
            }

            m_Parameters.TryGetValue("UILicenseKey", out m_UILicenseKey);
        }


        /// <summary>
        /// Writes each parameter on its own indented line. Null values show as "(null)", and a
        /// non-null UILicenseKey is masked.
        /// </summary>
        private void LogParameters()
        {
            StringBuilder sb = new StringBuilder("Parameters:\r\n");
            Boolean isFirst = true;

            foreach (var kvp in m_Parameters)
            {
                if (!isFirst)
                {
                    sb.Append("\r\n");
                }
                isFirst = false;
                String val = kvp.Value;
                if (val == null)
                {
                    val = "(null)";
                }
                else if (String.Equals(kvp.Key, "UILicenseKey", StringComparison.OrdinalIgnoreCase))
                {
                    val = "****";
                }
                sb.Append("   " + kvp.Key + "=" + val);
            }

            LogMessage(sb.ToString());
        }


        /// <summary>
        /// Appends one line prefixed with the local time, or a blank line for null. Any failure,
        /// including one from building LogFilePath, is swallowed so logging never stops the run.
        /// </summary>
        public void LogMessage(String msg)
        {
            try
            {
                using (StreamWriter writer = File.AppendText(LogFilePath))
                {
                    if (msg == null)
                    {
                        writer.WriteLine();
                    }
                    else
                    {
                        DateTime now = DateTime.Now;
                        writer.Write(now.ToString("yyyy-MM-dd H:mm:ss "));
                        writer.WriteLine(msg);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        
        /// <summary>
        /// Unwraps HRESULTs in the FACILITY_WIN32 form 0x8007xxxx to their low 16 bits, so
        /// 0x80070005 becomes 5. Any other value is returned as a bit-for-bit cast, so 0x80004005
        /// becomes a negative Int32.
        /// </summary>
        public static Int32 Win32FromHResult(UInt32 hResult)
        {
            if ((hResult & 0xFFFF0000) == 0x80070000)
                return (Int32)(hResult & 0x0000FFFF);

            return (Int32)hResult;
        }


        /// <summary>
        /// True for editions 9 and 12. The value depends on LicenseEdition, so it reads false until
        /// a key has been loaded.
        /// </summary>
        public Boolean IsTrialEdition
        {
            get
            {
                return LicenseEdition == AppEdition.WorkgroupTrial || LicenseEdition == AppEdition.WorkgroupNotesTrial;
            }
        }


        /// <summary>
        /// True for WorkgroupNotes, WorkgroupNotesTrial and TeamSync; it controls whether
        /// RegisterNORS joins the queue.
        /// </summary>
        public Boolean IsNotesEdition
        {
            get
            {
                return LicenseEdition == AppEdition.WorkgroupNotes || LicenseEdition == AppEdition.WorkgroupNotesTrial || LicenseEdition == AppEdition.TeamSync;
            }
        }


        public InstallType InstallType
        {
            get { return m_InstallType; }
        }


        public String TargetDir
        {
            get { return m_TargetDir; }
        }


        public String SourceDir
        {
            get { return m_SourceDir; }
        }


        public Boolean IsUpgrade
        {
            get { return m_IsUpgrade; }
        }


        public Boolean IsRepair
        {
            get { return m_IsRepair; }
        }


        public String ProductCode
        {
            get { return m_ProductCode; }
        }
        
        
        /// <summary>
        /// Null until ProductCode is known. Once built it is cached as
        /// %TEMP%\GalsarelInstaller\&lt;ProductCode&gt;, so preinstall and install runs with the
        /// same code share it.
        /// </summary>
        public String TempDir
        {
            get
            {
                if (m_TempDir == null && m_ProductCode != null)
                {
                    String tempPath = Path.GetTempPath();
                    if (tempPath != null)
                    {
                        m_TempDir = Path.Combine(tempPath, "GalsarelInstaller");
                        m_TempDir = Path.Combine(m_TempDir, m_ProductCode);
                    }
                }

                return m_TempDir;
            }
        }


        /// <summary>
        /// Passes a buffer of 1000 characters with its capacity as the limit, and returns whatever
        /// text the native library wrote into it.
        /// </summary>
        public String GetLastInstErrorMsg()
        {
            StringBuilder buffer = new StringBuilder(1000);
            CGO_INST_getLastErrorMsg(buffer, buffer.Capacity);
            return buffer.ToString();
        }


        public String UILicenseKey
        {
            get { return m_UILicenseKey; }
        }


        public AppEdition InstallEdition
        {
            get { return m_InstallEdition; }
        }


        /// <summary>
        /// The name suffix follows the installer's Edition parameter, not the decoded license
        /// edition.
        /// </summary>
        public String FullAppName
        {
            get
            {
                if (InstallEdition == AppEdition.TeamSync)
                {
                    return AppName + " TeamSync";
                }
                else
                {
                    return AppName + " Workgroup Edition";
                }
            }
        }


        public AppEdition LicenseEdition
        {
            get { return m_LicenseEdition; }
            set { m_LicenseEdition = value; }
        }


        public String LicenseKey
        {
            get { return m_LicenseKey; }
        }


        /// <summary>
        /// Creates the log folder on first use. If creating it throws, the path stays uncached and
        /// the next call tries again.
        /// </summary>
        private String LogFilePath
        {
            get
            {
                if (m_LogFilePath == null)
                {
                    String appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    String logFileDir = Path.Combine(appData, Path.Combine(CompanyName, Path.Combine(ShortAppName, LogFileFolder)));

                    if (!Directory.Exists(logFileDir))
                    {
                        Directory.CreateDirectory(logFileDir);
                    }

                    m_LogFilePath = Path.Combine(logFileDir, LogFileName);
                }

                return m_LogFilePath;
            }
        }

        private Boolean IsWinXP()
        {
            OperatingSystem os = Environment.OSVersion;

            // Matches only NT version 5.1, so later Windows versions skip the two XP-only steps.
            return os.Platform == PlatformID.Win32NT &&
                    os.Version.Major == 5 && os.Version.Minor == 1;
        }
    }
}
