/*
 * Runs InstallLicenseKey.exe as a child process under Mono and checks that it writes the given key
 * to LicenseKey.txt in TargetDir, replacing an old file, and that a missing argument or folder
 * gives exit code 1 and writes nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share the install log, the registry and the temp folder, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalsarelTests
{
    public class InstallLicenseKeyTests
    {
        /// <summary>
        /// Runs InstallLicenseKey.exe under Mono in workDir, as a user runs it.
        /// </summary>
        private static Int32 Run(String workDir, String args)
        {
            String exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallLicenseKey.exe");
            // The exe path is quoted so a build folder with spaces stays one argument; args are
            // passed through as given.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = workDir;
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }


        [Fact]
        public void WritesKeyIntoTargetDirOverwritingExistingFile()
        {
            String dir = CustomInstallTests.NewDir();
            File.WriteAllText(Path.Combine(dir, "LicenseKey.txt"), "OLD-KEY");

            // Quoting TargetDir keeps a temp path with spaces intact.
            Assert.Equal(0, Run(dir, "TargetDir=\"" + dir + "\" LicenseKey=ABCD-1234"));
            Assert.Equal("ABCD-1234", File.ReadAllText(Path.Combine(dir, "LicenseKey.txt")));
        }


        [Theory]
        [InlineData("LicenseKey=ABCD-1234")]
        [InlineData("TargetDir={0}")]
        [InlineData("TargetDir={0}/missing LicenseKey=ABCD-1234")]
        public void MissingArgumentOrFolderGivesOneAndWritesNothing(String args)
        {
            String dir = CustomInstallTests.NewDir();

            Assert.Equal(1, Run(dir, String.Format(args, dir)));
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }
    }
}
