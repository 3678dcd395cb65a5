using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace HelperLib
{
	public static class Consts
	{
		/// <summary>
		/// How long a certificate check's decision may be answered from the cache.
		/// </summary>
		public static readonly TimeSpan CACHED_CERT_CHECK_THRESHOLD = TimeSpan.FromMinutes(10);
	}

	public static class ProcessHelper
	{
		public static Process CurrentRunningProcess
		{
			get { return Process.GetCurrentProcess(); }
		}

		public static string NameOfCurrentRunningProcess
		{
			get { return CurrentRunningProcess.ProcessName; }
		}

		/// <summary>
		/// The folder the program runs from.
		/// </summary>
		public static string PathOfCurrentRunningProcess
		{
			get { return AppDomain.CurrentDomain.BaseDirectory; }
		}
	}

	public static class Util
	{
		public static string StripHtmlTags(string text)
		{
			return Regex.Replace(text, "<[^>]*>", string.Empty);
		}

		/// <summary>
		/// Null for text that is not whole hex bytes.
		/// </summary>
		public static byte[] HexStringToByteArray(string hex)
		{
			if (hex == null || hex.Length % 2 != 0)
			{
				return null;
			}

			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				int high = Uri.IsHexDigit(hex[2 * i]) ? Uri.FromHex(hex[2 * i]) : -1;
				int low = Uri.IsHexDigit(hex[2 * i + 1]) ? Uri.FromHex(hex[2 * i + 1]) : -1;
				if (high < 0 || low < 0)
				{
					return null;
				}

				bytes[i] = (byte)((high << 4) | low);
			}

			return bytes;
		}

		/// <summary>
		/// "DNS Name=a, DNS Name=b" gives the pairs (DNS Name, a) and (DNS Name, b).
		/// </summary>
		public static Tuple<string, string>[] get2TuplesFromSubjectAlternativeName(string subjectAlternativeName)
		{
			string[] tokens = subjectAlternativeName.Split(new[] { ',', '=', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			List<string> trimmed = new List<string>();
			foreach (string token in tokens)
			{
				if (token.Trim().Length > 0)
				{
					trimmed.Add(token.Trim());
				}
			}

			if (trimmed.Count % 2 != 0)
			{
				throw new FormatException(Strings.STR_OddNumberTokens);
			}

			Tuple<string, string>[] pairs = new Tuple<string, string>[trimmed.Count / 2];
			for (int i = 0; i < pairs.Length; i++)
			{
				pairs[i] = Tuple.Create(trimmed[2 * i], trimmed[2 * i + 1]);
			}

			return pairs;
		}

		/// <summary>
		/// The file version of a module, cut to maxLength, or defaultValue when it has none.
		/// </summary>
		public static string GetModuleVersion(string path, int maxLength, string defaultValue)
		{
			try
			{
				string version = FileVersionInfo.GetVersionInfo(path).FileVersion;
				if (string.IsNullOrEmpty(version))
				{
					return defaultValue;
				}

				return version.Length > maxLength ? version.Substring(0, maxLength) : version;
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		public static string ToIndentedXml(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);

			using (StringWriter text = new StringWriter())
			using (XmlTextWriter writer = new XmlTextWriter(text) { Formatting = Formatting.Indented })
			{
				document.WriteTo(writer);
				writer.Flush();
				return text.ToString();
			}
		}

		/// <summary>
		/// Critical and Error give an Error entry, Warning a Warning, Informational an
		/// Information; the event id is 10 times the sender plus the level.
		/// </summary>
		public static void EventLogParamXform(EventLogClientSender sender, EventLogClientLevel level, out EventLogEntryType eventType, out int eventID)
		{
			switch (level)
			{
				case EventLogClientLevel.Critical:
				case EventLogClientLevel.Error:
					eventType = EventLogEntryType.Error;
					break;
				case EventLogClientLevel.Warning:
					eventType = EventLogEntryType.Warning;
					break;
				default:
					eventType = EventLogEntryType.Information;
					break;
			}

			eventID = 10 * (int)sender + (int)level;
		}

		public static string ExploitReportCodesToString(ExploitReportCodes code)
		{
			return Enum.IsDefined(typeof(ExploitReportCodes), code) ? code.ToString() : Strings.STR_UNKNOWN;
		}
	}
}
