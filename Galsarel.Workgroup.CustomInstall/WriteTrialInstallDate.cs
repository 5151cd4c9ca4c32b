using System;
using System.Globalization;
using Microsoft.Win32;

namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// Records the day a trial was first installed. A date already there is kept, so a reinstall
    /// never restarts the trial.
    /// </summary>
    public class WriteTrialInstallDate : InstallAction
    {
        private const string TrialInstallDate = "TrialInstallDate";


        public WriteTrialInstallDate(CustomInstall installer) : base(installer, "Write trial install date") { }


        public override void Install()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CustomInstall.AppRegistryKey))
            {
                if (key.GetValue(TrialInstallDate) == null)
                {
                    key.SetValue(TrialInstallDate, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
            }
        }


        public override void Uninstall()
        {
            // The date is left in place on purpose: removing it would let an uninstall and
            // reinstall start a new trial.
        }
    }
}
