using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Galsarel.Workgroup.CustomInstall.Properties;

namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// One step of the install queue. Install does the step; Uninstall undoes it, both on
    /// uninstall and when a later step of an install fails.
    /// </summary>
    public abstract class InstallAction
    {
        private CustomInstall m_Installer;
        private String m_Description;


        protected InstallAction(CustomInstall installer, String description)
        {
            m_Installer = installer;
            m_Description = description;
        }


        public abstract void Install();

        public abstract void Uninstall();


        public String Description
        {
            get { return m_Description; }
        }


        protected CustomInstall Installer
        {
            get { return m_Installer; }
        }


        /// <summary>
        /// The full path of a file of the installed application.
        /// </summary>
        protected String TargetPath(String fileName)
        {
            return Path.Combine(m_Installer.TargetDir, fileName);
        }


        /// <summary>
        /// Runs a Windows tool found on the PATH by its bare name, hidden, and waits for it. A tool
        /// that cannot start, or that exits non-zero, throws an InstallException whose inner
        /// Win32Exception carries the system's error text.
        /// </summary>
        protected void RunTool(String toolName, String arguments)
        {
            String command = toolName + " " + arguments;
            m_Installer.LogMessage("Running: " + command);

            Int32 exitCode;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(toolName, arguments);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Win32Exception ex)
            {
                throw new InstallException(String.Format(Resources.Error_Command_Failed, command), ex);
            }

            if (exitCode != 0)
            {
                throw new InstallException(String.Format(Resources.Error_Command_Failed, command),
                    new Win32Exception(CustomInstall.Win32FromHResult((UInt32)exitCode)));
            }
        }
    }
}
