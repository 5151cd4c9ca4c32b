using System;
using System.IO;

namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// Writes the checked licence key to TargetDir, where uninstall and repair read it back.
    /// </summary>
    public class InstallLicenseKey : InstallAction
    {
        public InstallLicenseKey(CustomInstall installer) : base(installer, "Install license key") { }


        public override void Install()
        {
            File.WriteAllText(TargetPath(CustomInstall.LicenseKeyTxt), Installer.LicenseKey);
        }


        public override void Uninstall()
        {
            // A missing file is no error.
            File.Delete(TargetPath(CustomInstall.LicenseKeyTxt));
        }
    }
}
