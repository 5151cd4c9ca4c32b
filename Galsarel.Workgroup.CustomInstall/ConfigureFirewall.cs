/*
 * Adds the installed Galsarel.exe to the firewall's allowed programs through netsh, named after
 * the full application name, and removes that entry on uninstall.
 */
namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// Lets the application through the Windows firewall.
    /// </summary>
    public class ConfigureFirewall : InstallAction
    {
        public ConfigureFirewall(CustomInstall installer) : base(installer, "Configure firewall") { }


        public override void Install()
        {
            RunTool("netsh", "firewall add allowedprogram program=\"" + TargetPath("Galsarel.exe") + "\" name=\"" + Installer.FullAppName + "\" mode=ENABLE");
        }


        public override void Uninstall()
        {
            // The entry is deleted by its program path alone.
            RunTool("netsh", "firewall delete allowedprogram program=\"" + TargetPath("Galsarel.exe") + "\"");
        }
    }
}
