/*
 * Turns PKI and exploit XML nodes into Windows Error Reporting reports. Initialize reads the
 * reporting settings once. Each Send method checks the Telemetry flag in those settings, takes the
 * application path and named fields from the node, and passes them to Submit. Submit writes the
 * data to a temp file and queues it with a report. Until Initialize succeeds, the settings stay
 * REPNone, so both Send methods return without queuing anything. As a subsystem it claims no
 * messages, and Execute returns false.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using HelperLib;

namespace TelemetrySubsystem
{
    /// <summary>
    /// Queues the PKI and exploit data that the other subsystems hand it as Windows Error
    /// Reporting reports, while the telemetry setting is on. It handles no request itself.
    /// </summary>
    public class TelemetrySubsystemClass : ISubsystem, ITelemetryActions
    {
        private static readonly WerReportOptions PKIReportOptions = new WerReportOptions("EMET_40_PKI");
        private static readonly WerReportOptions ExploitReportOptions = new WerReportOptions("EMET_40_EXPLOIT");

        /// <summary>
        /// Starts at REPNone so that nothing is sent before the machine's settings are read. A
        /// failed Initialize leaves this value as it was.
        /// </summary>
        private ReportingSettings ReportSettings = ReportingSettings.REPNone;

        public bool Initialize(IDispatcherActions dispatcherActions, SubsystemInitStage stage)
        {
            try
            {
                ReportSettings = dispatcherActions.GetMachineConfig().GetReportingSettings();
            }
            catch (Exception e)
            {
                // Any failure reading the configuration is traced and returned as false rather
                // than thrown.
                Diagnostics.TraceError("Failed to initialize TelemetrySubsystemClass: {0}", e);
                return false;
            }

            return true;
        }

        public RequestHandlingType CanHandleRequest(SubsystemMessage request)
        {
            return RequestHandlingType.NoHandling;
        }

        public RequestHandlingType CanHandleRequest(uint senderProcessId, uint senderSessionId)
        {
            // No sender process or session is refused at this level, although CanHandleRequest
            // claims no message.
            return RequestHandlingType.AllowAll;
        }

        public bool Execute(SubsystemMessage request)
        {
            return false;
        }

        public void SendPKITelemetryData(XmlNode pki, string rootThumbprint)
        {
            if (!ReportSettings.HasFlag(ReportingSettings.Telemetry))
            {
                return;
            }

            // A missing Params/App gives an empty name, which Submit still uses for the report's
            // application fields.
            string appName = InnerTextOf(pki.SelectSingleNode("Params/App"));
            // The whole node, re-indented, becomes the attached .xml file. The extra values follow
            // as name-value pairs.
            Submit(PKIReportOptions, appName, Util.ToIndentedXml(pki.OuterXml), ".xml",
                "Type", InnerTextOf(pki.SelectSingleNode("Rule")),
                "TLD", InnerTextOf(pki.SelectSingleNode("Tld")),
                "LocaleID", Thread.CurrentThread.CurrentCulture.Name,
                "RootCAThumbprint", rootThumbprint);
        }

        public void SendExploitTelemetryData(XmlNode exploit, string report)
        {
            if (!ReportSettings.HasFlag(ReportingSettings.Telemetry))
            {
                return;
            }

            // -1 remains when the attribute is missing. When the value does not parse, TryParse
            // sets code to 0, so Code="x" becomes 0, not -1.
            int code = -1;
            XmlAttribute codeAttribute = exploit.Attributes["Code"];
            if (codeAttribute != null)
            {
                Int32.TryParse(codeAttribute.Value, out code);
            }

            string appName = InnerTextOf(exploit.SelectSingleNode("App"));
            // The attached text file holds the node's indented XML, a newline, and then the
            // caller's report text.
            Submit(ExploitReportOptions, appName, Util.ToIndentedXml(exploit.OuterXml) + Environment.NewLine + report, ".txt",
                "Mitigation", Util.ExploitReportCodesToString((ExploitReportCodes)code),
                "LocaleID", Thread.CurrentThread.CurrentCulture.Name);
        }

        private static string InnerTextOf(XmlNode node)
        {
            // A missing node gives an empty string, so the values taken through this helper are
            // never null.
            return node == null ? string.Empty : node.InnerText;
        }

        /// <summary>
        /// Queues one report: the application's name and version, EMET's build and the given
        /// parameters, with the data as a file that is deleted once queued.
        /// </summary>
        private static void Submit(WerReportOptions options, string appName, string data, string extension, params string[] parameters)
        {
            try
            {
                // A new GUID for each name keeps two reports from sharing one temp file.
                string fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + extension);
                File.WriteAllText(fileName, data);

                using (WerReport report = new WerReport(options, "", Path.GetFileName(appName), appName, ""))
                {
                    // Slots 0 to 2 hold the fixed fields, so the caller's first pair lands in slot
                    // 3. The PKI report's four pairs fill slots 3 to 6.
                    int param = 0;
                    report.SetParam(param++, "ApplicationName", Path.GetFileName(appName));
                    report.SetParam(param++, "ApplicationVersion", Util.GetModuleVersion(appName, 24, "UNKNOWN"));
                    report.SetParam(param++, "EMET_Build", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    // Values are read two at a time; a trailing name with no value after it is
                    // skipped.
                    for (int i = 0; i + 1 < parameters.Length; i += 2)
                    {
                        report.SetParam(param++, parameters[i], parameters[i + 1]);
                    }

                    // The flag asks WER to delete the temp file once it has finished with it.
                    report.AddFile(fileName, NativeMethods.WER_FILE_TYPE.WerFileTypeOther, NativeMethods.WER_FILE_FLAGS.WER_FILE_DELETE_WHEN_DONE);
                    report.Submit();
                }
            }
            catch (Exception e)
            {
                // Errors inside Submit, including a failed temp-file write, are traced and not
                // thrown to the Send methods.
                Diagnostics.TraceError("Failed to queue a telemetry report: {0}", e);
            }
        }
    }
}
