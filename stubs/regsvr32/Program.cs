// Stand-in for regsvr32.exe and the registration of the certificate extension it loads (README):
// exit 3 when the DLL is missing, else set (with /u delete) the EMET_CE value and exit 0.
using System;
using System.IO;
using Microsoft.Win32;

namespace Regsvr32
{
    internal static class Program
    {
        private const int DllNotFound = 3;

        private static int Main(string[] args)
        {
            bool unregister = Array.Exists(args, arg => arg.Equals("/u", StringComparison.OrdinalIgnoreCase));
            // Switches are a slash and one letter; anything else is the DLL's path.
            string dll = Array.FindLast(args, arg => !(arg.Length == 2 && arg[0] == '/'));
            if (dll == null || !File.Exists(dll.Trim('"')))
            {
                return DllNotFound;
            }

            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = root.CreateSubKey(@"Software\Microsoft\EMET"))
            {
                if (unregister)
                {
                    key.DeleteValue("EMET_CE", false);
                }
                else
                {
                    key.SetValue("EMET_CE", 1, RegistryValueKind.DWord);
                }
            }

            return 0;
        }
    }
}
