namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// Lets the firewall pass responses to multicast and broadcast traffic; queued on Windows XP only.
    /// </summary>
    public class AllowInboundBroadcastTraffic : InstallAction
    {
        public AllowInboundBroadcastTraffic(CustomInstall installer) : base(installer, "Allow inbound broadcast traffic") { }


        public override void Install()
        {
            RunTool("netsh", "firewall set multicastbroadcastresponse mode=ENABLE");
        }


        public override void Uninstall()
        {
            RunTool("netsh", "firewall set multicastbroadcastresponse mode=DISABLE");
        }
    }
}
