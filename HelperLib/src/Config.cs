using System;
using Microsoft.Win32;

namespace HelperLib
{
	/// <summary>
	/// The machine configuration: HKLM\Software\Microsoft\EMET in the 64-bit view, and the
	/// agent's policy under HKLM\Software\Policies\Microsoft\EMET. Absent values read as their
	/// defaults.
	/// </summary>
	public class Config
	{
		private const string KeyName = @"Software\Microsoft\EMET";
		private const string PolicyKeyName = @"Software\Policies\Microsoft\EMET\SysSettings";
		private const ReportingSettings DefaultReportingSettings =
			ReportingSettings.EventLog | ReportingSettings.EnableTrayIconNotifications | ReportingSettings.Telemetry;

		private bool IsOpen;

		/// <summary>
		/// Opens the configuration key, creating it when asked, and says whether it is open.
		/// Keys are opened again for each read, so values that another process changes are seen.
		/// </summary>
		public bool Init(bool readOnly, bool createIfMissing)
		{
			try
			{
				using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				using (RegistryKey key = root.OpenSubKey(KeyName, !readOnly) ?? (createIfMissing ? root.CreateSubKey(KeyName) : null))
				{
					IsOpen = key != null;
				}
			}
			catch (Exception e)
			{
				Diagnostics.TraceError("Failed to open the configuration: {0}", e);
				IsOpen = false;
			}

			return IsOpen;
		}

		public ReportingSettings GetReportingSettings()
		{
			return (ReportingSettings)Convert.ToInt32(ReadValue(KeyName + @"\SysSettings", "ReportingSettings", (int)DefaultReportingSettings));
		}

		public ExploitAction GetExploitActionSetting()
		{
			return (ExploitAction)Convert.ToInt32(ReadValue(KeyName + @"\SysSettings", "ExploitAction", (int)ExploitAction.ErrorReporting));
		}

		/// <summary>
		/// The custom text that tray notices show instead of their own; empty when none is set.
		/// </summary>
		public string GetTrayIconMsg()
		{
			return Convert.ToString(ReadValue(KeyName + @"\SysSettings", "AgentCustomMessage", string.Empty));
		}

		public bool GetAgentStartHiddenPolicySetting()
		{
			return Convert.ToInt32(ReadValue(PolicyKeyName, "AgentStartHidden", 0)) != 0;
		}

		/// <summary>
		/// The certificate extension's registration leaves a nonzero EMET_CE value.
		/// </summary>
		public bool IsPKISystemRegistered()
		{
			return Convert.ToInt32(ReadValue(KeyName, "EMET_CE", 0)) != 0;
		}

		private object ReadValue(string keyName, string valueName, object defaultValue)
		{
			CheckInit();
			using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
			using (RegistryKey key = root.OpenSubKey(keyName))
			{
				return key == null ? defaultValue : key.GetValue(valueName, defaultValue);
			}
		}

		private void CheckInit()
		{
			if (!IsOpen)
			{
				throw new InvalidOperationException("The machine configuration is not open.");
			}
		}
	}
}
