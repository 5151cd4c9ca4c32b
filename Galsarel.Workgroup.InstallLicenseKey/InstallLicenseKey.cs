/*
 * Reads name=value command-line arguments into a case-insensitive map, checks that TargetDir and
 * LicenseKey were given and that the directory exists, then writes the key to LicenseKey.txt in
 * that directory. Each failed check or write prints a message and returns 1; success returns 0.
 */
using System;

using System.Collections.Generic;

using System.IO;

namespace Galsarel.Workgroup.InstallLicenseKey
{
    class InstallLicenseKey
    {
        static int Main(string[] args)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string arg in args)
            {
                // Empty pieces are dropped, so "LicenseKey=ab=cd" keeps only ab, while "=x" leaves
                // one piece and is skipped.
                string[] split = arg.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (split.Length > 1)
                {
                    // A later argument with the same name, in any letter case, replaces an earlier
                    // one.
                    dict[split[0]] = split[1];
                }
            }

            string targetDir = null;
            string licenseKey = null;
            
            dict.TryGetValue("TargetDir", out targetDir);
            dict.TryGetValue("LicenseKey", out licenseKey);

            if (targetDir == null)
            {
                Console.WriteLine("Missing TargetDir argument");
                return 1;
            }

            if (licenseKey == null)
            {
                Console.WriteLine("Missing LicenseKey argument");
                return 1;
            }

            if (!Directory.Exists(targetDir))
            {
                Console.WriteLine("Directory '" + targetDir + "' not found");
                return 1;
            }

            try
            {
                // WriteAllText replaces any existing file content.
                File.WriteAllText(Path.Combine(targetDir, "LicenseKey.txt"), licenseKey);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception occurred: " + e);
                return 1;
            }

            Console.WriteLine("Successfully installed license key");
            return 0;
        }
    }
}
