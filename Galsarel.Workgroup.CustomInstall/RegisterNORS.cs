namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// Registers the COM server NORS.dll that the Notes editions use.
    /// </summary>
    public class RegisterNORS : InstallAction
    {
        public RegisterNORS(CustomInstall installer) : base(installer, "Register NORS") { }


        public override void Install()
        {
            RunTool("regsvr32", "/s \"" + TargetPath("NORS.dll") + "\"");
        }


        public override void Uninstall()
        {
            RunTool("regsvr32", "/s /u \"" + TargetPath("NORS.dll") + "\"");
        }
    }
}
