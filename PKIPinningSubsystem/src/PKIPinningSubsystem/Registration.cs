/*
 * Checks for, registers and unregisters the certificate-check extension DLLs that sit next to the
 * running process, using regsvr32. On a 64-bit system the 64-bit DLL is handled alongside the
 * 32-bit one.
 */
namespace PKIPinningSubsystem
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using HelperLib;

    public class Registration
    {
#pragma warning disable IDE0060 // Remove unused parameter
        /// <summary>
        /// Returns false when the machine config cannot initialize; otherwise returns the config's
        /// own registration flag.
        /// </summary>
        public static bool IsRegistered()
        {
            var config = new Config();

            if (!config.Init(true, false))
            {
                return false;
            }

            return config.IsPKISystemRegistered();
        }

        /// <summary>
        /// Available means the 32-bit DLL exists and, on a 64-bit system, the 64-bit DLL exists
        /// too.
        /// </summary>
        public static bool IsAvailable()
        {
            var available = File.Exists(Path.Combine(ProcessHelper.PathOfCurrentRunningProcess, "EMET_CE.DLL"));

            if (available && Environment.Is64BitOperatingSystem)
            {
                return File.Exists(Path.Combine(ProcessHelper.PathOfCurrentRunningProcess, "EMET_CE64.DLL"));
            }

            return available;
        }

        public static void Register(bool bRegister = true)
        {
            Register("EMET_CE.DLL", bRegister);

            if (Environment.Is64BitOperatingSystem)
            {
                Register("EMET_CE64.DLL", bRegister);
            }
        }

        /// <summary>
        /// Runs regsvr32 silently with /s, adding /u to unregister, waits for it to exit, and
        /// throws with the DLL path on a non-zero exit code. In Register(bool), a failure on the
        /// 32-bit DLL throws before the 64-bit one is tried.
        /// </summary>
        public static void Register(string ExtName, bool bRegister = true)
        {
#pragma warning restore IDE0060 // Remove unused parameter
            string PkiDll = Path.Combine(ProcessHelper.PathOfCurrentRunningProcess, ExtName);

            Process process = new Process();
            process.StartInfo.FileName = "regsvr32.exe";
            process.StartInfo.Arguments = (bRegister ? "" : "/u ") + "/s \"" + PkiDll + "\"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            process.WaitForExit();
            int exitCode = process.ExitCode;
            process.Close();

            if (exitCode != 0)
            {
                if (bRegister)
                {
                    throw new Exception(string.Format(Strings.Error_FailedToRegisterEMETCE_FMT, PkiDll));
                }
                else
                {
                    throw new Exception(string.Format(Strings.Error_FailedToUnregisterEMETCE_FMT, PkiDll));
                }
            }
        }
    }
}
