namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// Installs the NDIS user-mode I/O protocol driver; queued on Windows XP only.
    /// </summary>
    public class InstallNdisuio : InstallAction
    {
        public InstallNdisuio(CustomInstall installer) : base(installer, "Install NDISUIO protocol") { }


        public override void Install()
        {
            RunTool("netcfg", "-c p -i MS_NDISUIO");
        }


        public override void Uninstall()
        {
            RunTool("netcfg", "-u MS_NDISUIO");
        }
    }
}
