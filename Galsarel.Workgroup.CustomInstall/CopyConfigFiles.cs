using System;
using System.IO;

namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// Copies the configuration files that preinstall stashed in TempDir to TargetDir; each is
    /// optional.
    /// </summary>
    public class CopyConfigFiles : InstallAction
    {
        private static readonly String[] FileNames = new String[] { CustomInstall.GalsarelIni, CustomInstall.ConfigXml };


        public CopyConfigFiles(CustomInstall installer) : base(installer, "Copy configuration files") { }


        public override void Install()
        {
            foreach (String fileName in FileNames)
            {
                String sourceFile = Path.Combine(Installer.TempDir, fileName);
                if (File.Exists(sourceFile))
                {
                    File.Copy(sourceFile, TargetPath(fileName), true);
                }
            }
        }


        public override void Uninstall()
        {
            foreach (String fileName in FileNames)
            {
                // A missing file is no error.
                File.Delete(TargetPath(fileName));
            }
        }
    }
}
