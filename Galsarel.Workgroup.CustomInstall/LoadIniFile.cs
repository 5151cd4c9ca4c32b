using System;
using System.IO;
using Microsoft.Win32;

namespace Galsarel.Workgroup.CustomInstall
{
    /// <summary>
    /// Loads GalsarelSetup.ini from TempDir, when present, into the application's key in HKLM:
    /// each Name=Value line is a string value, and a [Section] line selects a subkey of that name.
    /// Blank lines and ';' comments are skipped.
    /// </summary>
    public class LoadIniFile : InstallAction
    {
        public LoadIniFile(CustomInstall installer) : base(installer, "Load setup settings") { }


        public override void Install()
        {
            ApplyIniFile(true);
        }


        /// <summary>
        /// Deletes the values that the file names; values already gone are no error.
        /// </summary>
        public override void Uninstall()
        {
            ApplyIniFile(false);
        }


        private void ApplyIniFile(Boolean install)
        {
            String path = Path.Combine(Installer.TempDir, CustomInstall.GalsarelSetupIni);
            if (!File.Exists(path))
            {
                return;
            }

            String keyName = CustomInstall.AppRegistryKey;
            foreach (String rawLine in File.ReadAllLines(path))
            {
                String line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    keyName = CustomInstall.AppRegistryKey + @"\" + line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                Int32 equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }

                String name = line.Substring(0, equals).Trim();
                if (install)
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
                    {
                        key.SetValue(name, line.Substring(equals + 1).Trim());
                    }
                }
                else
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, true))
                    {
                        if (key != null)
                        {
                            key.DeleteValue(name, false);
                        }
                    }
                }
            }
        }
    }
}
