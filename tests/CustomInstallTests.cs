/*
 * Drives CustomInstall.Main in-process with key=value arguments and checks its exit code, the
 * captions of windows it opens, the lines it adds to the install log, and the files and registry
 * values it leaves. Each test gets its own target and source folders and product code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Galsarel.Workgroup.CustomInstall;
using Microsoft.Win32;
using Xunit;

namespace GalsarelTests
{
    public class CustomInstallTests
    {
        private const String RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The uninstall entry for a full application name of Galsarel Workgroup Edition, matching
        /// the DisplayName written into it.
        /// </summary>
        private const String CvuKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Galsarel Workgroup Edition";

        /// <summary>
        /// Main is expected to append to this file; Run reads only what one call added.
        /// </summary>
        private static readonly String LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Galsarel Networks", "Galsarel", "Log Files", "InstallLog.txt");

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets fresh folders and a product code
        /// that no earlier run has used.
        /// </summary>
        private readonly String m_TargetDir = NewDir();
        private readonly String m_SourceDir = NewDir();
        private readonly String m_ProductCode = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        private readonly List<String> m_Captions = new List<String>();
        private String m_Log;


        /// <summary>
        /// Also used by InstallLicenseKeyTests; each call creates a uniquely named folder under the
        /// system temp path and returns its full path.
        /// </summary>
        internal static String NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "GalsarelTests", Guid.NewGuid().ToString())).FullName;
        }


        /// <summary>
        /// Calls CustomInstall.Main as the installer does. A timer closes each message box that it
        /// shows, keeping the caption; what the run wrote to the install log is kept too.
        /// </summary>
        private Int32 Run(params String[] args)
        {
            // The log's length before the call marks where this run's lines start; 0 when no log
            // exists yet.
            Int64 logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            Int32 exitCode;
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                // This Windows Forms timer ticks on the calling thread's message loop, so it only
                // fires while Main is pumping messages, such as inside a modal window.
                timer.Tick += delegate
                {
                    // The list is a copy, since closing a form removes it from
                    // Application.OpenForms during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        m_Captions.Add(form.Text);
                        form.Close();
                    }
                };
                timer.Start();
                exitCode = CustomInstall.Main(args);
            }

            using (FileStream stream = File.OpenRead(LogFile))
            {
                stream.Seek(logStart, SeekOrigin.Begin);
                // File.OpenRead throws if Main wrote no log, failing the test.
                m_Log = new StreamReader(stream).ReadToEnd();
            }
            return exitCode;
        }


        private String TempDir
        {
            get { return Path.Combine(Path.GetTempPath(), "GalsarelInstaller", m_ProductCode); }
        }


        [Fact]
        public void PreinstallCopiesPresentSourceFilesToTempDir()
        {
            File.WriteAllText(Path.Combine(m_SourceDir, "Galsarel.ini"), "ini");
            File.WriteAllText(Path.Combine(m_SourceDir, "LicenseKey.txt"), "KEY");

            Assert.Equal(0, Run("Action=preinstall", "TargetDir=" + m_TargetDir, "ProductCode=" + m_ProductCode, "SourceDir=" + m_SourceDir));

            Assert.Empty(m_Captions);
            // Only the files put in SourceDir appear, sorted by name for a stable comparison.
            Assert.Equal(new[] { "Galsarel.ini", "LicenseKey.txt" }, Directory.GetFiles(TempDir).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("KEY", File.ReadAllText(Path.Combine(TempDir, "LicenseKey.txt")));
        }


        [Theory]
        [InlineData("ui")]
        [InlineData("file")]
        [InlineData("repair")]
        public void InstallIsRefusedAtLicenseCheck(String keyFrom)
        {
            String[] args = { "Action=install", "TargetDir=" + m_TargetDir, "ProductCode=" + m_ProductCode, "SourceDir=" + m_SourceDir };
            String caption = "Installation failed";
            if (keyFrom == "ui")
            {
                args = args.Concat(new[] { "UILicenseKey=ABCD-1234" }).ToArray();
            }
            else if (keyFrom == "file")
            {
                File.WriteAllText(Path.Combine(m_SourceDir, "LicenseKey.txt"), "ABCD-1234");
                // Here the key only reaches install through the file that preinstall copies into
                // TempDir.
                Assert.Equal(0, Run("Action=preinstall", "TargetDir=" + m_TargetDir, "ProductCode=" + m_ProductCode, "SourceDir=" + m_SourceDir));
            }
            else
            {
                File.WriteAllText(Path.Combine(m_TargetDir, "LicenseKey.txt"), "ABCD-1234");
                // A repair run passes Installed=1 and no SourceDir, and reads the key from
                // TargetDir.
                args = new[] { "Action=install", "TargetDir=" + m_TargetDir, "ProductCode=" + m_ProductCode, "Installed=1" };
                caption = "Repair failed";
            }

            Assert.Equal(1, Run(args));

            Assert.Equal(new[] { caption }, m_Captions);
            Assert.Contains("License key error: ", m_Log);
            // A refused install leaves TargetDir empty; on repair the one entry is the
            // LicenseKey.txt written above.
            Assert.Equal(keyFrom == "repair" ? 1 : 0, Directory.GetFileSystemEntries(m_TargetDir).Length);
        }


        [Fact]
        public void PreuninstallRemovesOnlyTheLaunchOnStartupValue()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The second value shows that nothing else in the Run key is touched; the test
                // removes it after.
                key.SetValue("Galsarel Networks - Galsarel", "Galsarel.exe");
                key.SetValue("Other Program", "Other.exe");
            }

            Assert.Equal(0, Run("Action=preuninstall", "TargetDir=" + m_TargetDir));

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                Assert.Null(key.GetValue("Galsarel Networks - Galsarel"));
                Assert.Equal("Other.exe", key.GetValue("Other Program"));
                key.DeleteValue("Other Program");
            }
        }


        private void CreateInstalledFiles()
        {
            // Uninstall is expected to delete the first three files and keep CGO_UserMonitor.dll.
            foreach (String fileName in new[] { "LicenseKey.txt", "Galsarel.ini", "Config.xml", "CGO_UserMonitor.dll" })
            {
                File.WriteAllText(Path.Combine(m_TargetDir, fileName), fileName);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CvuKey))
            {
                key.SetValue("DisplayName", "Galsarel Workgroup Edition");
            }
        }


        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UninstallRemovesInstalledFilesAndUninstallEntryUnlessUpgrading(Boolean upgrading)
        {
            CreateInstalledFiles();

            // When not upgrading, an empty string is passed as an extra argument rather than
            // omitted.
            Assert.Equal(0, Run("Action=uninstall", "TargetDir=" + m_TargetDir, upgrading ? "Upgrading=1" : ""));

            Assert.Equal(new[] { "CGO_UserMonitor.dll" }, Directory.GetFiles(m_TargetDir).Select(Path.GetFileName));
            Assert.Equal(upgrading, Registry.LocalMachine.OpenSubKey(CvuKey) != null);
            Registry.LocalMachine.DeleteSubKeyTree(CvuKey, false);
        }


        [Fact]
        public void UninstallWithUserMonitorInUseFailsAndRemovesNothing()
        {
            CreateInstalledFiles();

            // The open handle keeps the DLL in use for the whole run, so the uninstall must fail
            // before deleting anything.
            using (File.Open(Path.Combine(m_TargetDir, "CGO_UserMonitor.dll"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                Assert.Equal(1, Run("Action=uninstall", "TargetDir=" + m_TargetDir));
            }

            Assert.Equal(new[] { "Uninstall failed" }, m_Captions);
            Assert.Equal(4, Directory.GetFiles(m_TargetDir).Length);
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(CvuKey));
            Registry.LocalMachine.DeleteSubKeyTree(CvuKey, false);
        }


        [Theory]
        [InlineData("Action=install ProductCode=P SourceDir=/tmp")]
        [InlineData("TargetDir=/tmp/app")]
        [InlineData("Action=repair TargetDir=/tmp/app")]
        [InlineData("Action=install TargetDir=/tmp/app SourceDir=/tmp")]
        [InlineData("Action=install TargetDir=/tmp/app ProductCode=P")]
        public void ParameterErrorShowsInstallFailedAndGivesOne(String args)
        {
            // Each case is split on spaces into arguments and lacks at least one of Action,
            // TargetDir, ProductCode or SourceDir.
            Assert.Equal(1, Run(args.Split(' ')));

            Assert.Equal(new[] { "Installation failed" }, m_Captions);
        }


        [Fact]
        public void Win32FromHResultTakesLowWordOfWin32Facility()
        {
            // 0x80070005 has facility 7, Win32, so the low word 5 is returned.
            Assert.Equal(5, CustomInstall.Win32FromHResult(0x80070005));
            // 0x80004005 has facility 0, so the whole value comes back reinterpreted as a negative
            // Int32.
            Assert.Equal(unchecked((Int32)0x80004005), CustomInstall.Win32FromHResult(0x80004005));
        }
    }
}
