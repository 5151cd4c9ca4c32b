/*
 * Creates the application's uninstall registry entry under HKLM, keyed by the full application
 * name and holding only its DisplayName, and deletes that whole key tree on uninstall.
 */
using System;
using Microsoft.Win32;

namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// The application's CurrentVersion\Uninstall entry in HKLM.
    /// </summary>
    public class CreateCVU : InstallAction
    {
        public CreateCVU(CustomInstall installer) : base(installer, "Create uninstall entry") { }


        public override void Install()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
            {
                key.SetValue("DisplayName", Installer.FullAppName);
            }
        }


        public override void Uninstall()
        {
            // A missing key is no error.
            Registry.LocalMachine.DeleteSubKeyTree(KeyName, false);
        }


        private String KeyName
        {
            // Both steps derive the path from FullAppName, so both must see the same name.
            get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Installer.FullAppName; }
        }
    }
}
