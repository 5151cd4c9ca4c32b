namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// Registers the admin service PwsSvc, started automatically, with the service control tool.
    /// </summary>
    public class RegisterGalsarelAdmin : InstallAction
    {
        public RegisterGalsarelAdmin(CustomInstall installer) : base(installer, "Register admin service") { }


        public override void Install()
        {
            RunTool("sc", "create PwsSvc binPath= \"" + TargetPath("PwsSvc.exe") + "\" start= auto DisplayName= \"" + Installer.FullAppName + " Admin\"");
        }


        public override void Uninstall()
        {
            RunTool("sc", "delete PwsSvc");
        }
    }
}
