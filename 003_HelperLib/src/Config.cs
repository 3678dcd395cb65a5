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

		private RegistryKey Key;

		/// <summary>
		/// Opens the configuration key, creating it when asked, and says whether it is open.
		/// </summary>
		public bool Init(bool readOnly, bool createIfMissing)
		{
			try
			{
				using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
				{
					Key = root.OpenSubKey(KeyName, !readOnly);
					if (Key == null && createIfMissing)
					{
						Key = root.CreateSubKey(KeyName);
					}
				}
			}
			catch (Exception e)
			{
				Diagnostics.TraceError("Failed to open the configuration: {0}", e);
				Key = null;
			}

			return Key != null;
		}

		public ReportingSettings GetReportingSettings()
		{
			return (ReportingSettings)Convert.ToInt32(ReadValue(@"SysSettings", "ReportingSettings", (int)DefaultReportingSettings));
		}

		public ExploitAction GetExploitActionSetting()
		{
			return (ExploitAction)Convert.ToInt32(ReadValue(@"SysSettings", "ExploitAction", (int)ExploitAction.ErrorReporting));
		}

		/// <summary>
		/// The custom text that tray notices show instead of their own; empty when none is set.
		/// </summary>
		public string GetTrayIconMsg()
		{
			return Convert.ToString(ReadValue(@"SysSettings", "AgentCustomMessage", string.Empty));
		}

		public bool GetAgentStartHiddenPolicySetting()
		{
			CheckInit();
			using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
			using (RegistryKey policy = root.OpenSubKey(PolicyKeyName))
			{
				return policy != null && Convert.ToInt32(policy.GetValue("AgentStartHidden", 0)) != 0;
			}
		}

		/// <summary>
		/// The certificate extension's registration leaves a nonzero EMET_CE value.
		/// </summary>
		public bool IsPKISystemRegistered()
		{
			return Convert.ToInt32(ReadValue(null, "EMET_CE", 0)) != 0;
		}

		private object ReadValue(string subKeyName, string valueName, object defaultValue)
		{
			CheckInit();
			if (subKeyName == null)
			{
				return Key.GetValue(valueName, defaultValue);
			}

			using (RegistryKey subKey = Key.OpenSubKey(subKeyName))
			{
				return subKey == null ? defaultValue : subKey.GetValue(valueName, defaultValue);
			}
		}

		private void CheckInit()
		{
			if (Key == null)
			{
				throw new InvalidOperationException("The machine configuration is not open.");
			}
		}
	}
}
