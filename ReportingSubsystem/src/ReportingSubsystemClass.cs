/*
 * Turns XML reporting requests from a dispatcher into Windows Application event log entries, tray
 * notifications and, for exploits, telemetry data. Initialize must run first: it keeps the
 * dispatcher, copies the reporting flags, exploit action and tray text from machine configuration,
 * and opens the event log handle that LogEvent writes through. Execute picks a handler by the name
 * of the request's first XML node. Each handler builds a headline and a report text, logs the
 * report via LogEvent, and only then notifies other subsystems. Dispose releases the event log
 * handle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using HelperLib;
using EventLog = System.Diagnostics.EventLog;

namespace ReportingSubsystem
{
    public class ReportingSubsystemClass : ISubsystem, IDisposable, IReportingActions, ISubsystemActions
    {
        private Config MachineConfig = null;
        private EventLog EventLog = null;
        /// <summary>
        /// The default includes the event log flag, so entries are written even when no
        /// configuration is read.
        /// </summary>
        private ReportingSettings ReportSettings = ReportingSettings.REPApplicationEventLog;
        /// <summary>
        /// Only Audit changes behaviour: it switches the exploit headline to the audit format in
        /// HandleExploitRequest.
        /// </summary>
        private ExploitAction ExploitAction = ExploitAction.ErrorReporting;
        /// <summary>
        /// Empty means each handler shows its own composed headline in the tray; otherwise this
        /// configured text replaces it.
        /// </summary>
        private string CfgTrayIconMsg = String.Empty;
        private IDispatcherActions DispatcherActions;
        /// <summary>
        /// Static, so every instance shares these providers for hashing exploit input files.
        /// </summary>
        private static MD5 MD5Provider = new MD5CryptoServiceProvider();
        private static SHA1 SHA1Provider = new SHA1CryptoServiceProvider();

        public bool Initialize(IDispatcherActions dispatcherActions = null, SubsystemInitStage stage = SubsystemInitStage.Normal)
        {
            DispatcherActions = dispatcherActions;
            if (DispatcherActions != null)
            {
                // Get a reference to the machine configuration object
                MachineConfig = DispatcherActions.GetMachineConfig();

                // Locking the configuration object serializes these reads with any other code that
                // locks the same object.
                if (MachineConfig != null) lock (MachineConfig)
                {
                    try
                    {
                        if (MachineConfig != null)
                        {
                            // Read the reporting settings and see if we are asked to use the Windows Application Event Log
                            ReportSettings = MachineConfig.GetReportingSettings();

                            // Read the exploit action and store it so it can be used when an exploit is recognized
                            ExploitAction = MachineConfig.GetExploitActionSetting();

                            // Read the tray icon message
                            CfgTrayIconMsg = MachineConfig.GetTrayIconMsg();
                        }
                    }
                    catch (Exception e)
                    {
                        // A configuration read failure is only traced; the fields keep their
                        // defaults and the event log is still opened below.
                        Diagnostics.TraceError("Failed to initialize ReportingSubsystemClass: {0}", e);
                    }
                }
            }

            // Get a reference to the EMET event log
            try
            {
                // The null check lets Initialize run again without replacing an existing log
                // handle.
                if (EventLog == null)
                {
                    EventLog = new EventLog
                    {
                        Source = "EMET",
                        Log = "Application"
                    };
                }
            }
            catch (Exception e)
            {
                Diagnostics.TraceError("Failed to initialize ReportingSubsystemClass: {0}", e);
                // Only a failure to create the log handle makes Initialize report failure.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Claims only RC_REPORTING requests, as a specific target; everything else is left to
        /// other subsystems.
        /// </summary>
        public RequestHandlingType CanHandleRequest(SubsystemMessage request)
        {
            if (request.Code == RequestCodes.RC_REPORTING)
            {
                return RequestHandlingType.RHT_SPECIFIC_TARGET;
            }

            return RequestHandlingType.RHT_UNKNOWN;
        }

        /// <summary>
        /// Gives the same answer for every sender process and session.
        /// </summary>
        public RequestHandlingType CanHandleRequest(uint senderProcessId, uint senderSessionId)
        {
            return RequestHandlingType.RHT_ACTIONS_ARE_NOT_ASYNCHRONOUS;
        }

        public bool Execute(SubsystemMessage request)
        {
            bool Result;

            // Without a body there is no node to dispatch on, so the request fails.
            if (request.RequestBody == null)
            {
                return false;
            }

            // Only the first node is examined; its element name selects the handler below.
            XmlNode RootNode = request.RequestBody[0];

            try
            {
                switch (RootNode.Name)
                {
                    case "Event":
                        Result = HandleEventRequest(request);
                        break;

                    case "Exploit":
                        Result = HandleExploitRequest(request);
                        break;

                    case "Report":
                        Result = HandleReportRequest(request);
                        break;

                    // Unknown root names fail without logging anything.
                    default:
                        Result = false;
                        break;
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown inside a handler are traced and turned into a false result.
                Diagnostics.TraceError("Failed to execute a subsystem request: {0}", e);
                Result = false;
            }

            return Result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ReportingSubsystemClass()
        {
            Dispose(false);
        }

        /// <summary>
        /// The log handle is released only on the explicit Dispose path; the finalizer path leaves
        /// it alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (EventLog != null && disposing)
            {
                EventLog.Dispose();
                EventLog = null;
            }
        }

        /// <summary>
        /// Returns true when event-log reporting is switched off, so callers treat a skipped write
        /// as success and go on to the tray and telemetry steps.
        /// </summary>
        public bool LogEvent(EventLogClientSender Sender, EventLogClientLevel Level, string Message)
        {
            // Bit test: if the settings lack the REPApplicationEventLog bit, the AND gives REPNone
            // and nothing is written.
            if ((ReportSettings & ReportingSettings.REPApplicationEventLog) == ReportingSettings.REPNone)
            {
                return true;
            }

            EventLogEntryType EventType;
            int EventID;

            // Maps sender and level to the entry type and event ID used for the write.
            Util.EventLogParamXform(Sender, Level, out EventType, out EventID);
            try
            {
                // Serializes writes from concurrent requests on the shared log handle.
                lock (EventLog)
                {
                    EventLog.WriteEntry(Message, EventType, EventID);
                }

                return true;
            }
            catch (Exception e)
            {
                Diagnostics.TraceError("Failed to log the event: {0}", e);
                return false;
            }
        }

        /// <summary>
        /// Builds an exploit report: headline, mitigation message, path and hashes of each input
        /// file, and web address with zone. It logs the report as an error, then shows the tray
        /// message and passes the report to telemetry.
        /// </summary>
        private bool HandleExploitRequest(SubsystemMessage Request)
        {
            XmlNode ExploitNode = Request.RequestBody[0];
            XmlAttribute Attribute = ExploitNode.Attributes["Code"];
            // A missing Code attribute leaves -1; an unparsable value makes TryParse store 0, so
            // Code="abc" becomes code 0.
            int ExploitCode = -1;
            if (Attribute != null)
            {
                Int32.TryParse(Attribute.Value, out ExploitCode);
            }

            string ExploitCodeStr = Util.ExploitReportCodesToString((ExploitReportCodes)ExploitCode);

            string AppStr;
            Boolean ImmersiveApp = false;

            XmlNode AppNode = ExploitNode.SelectSingleNode("App");
            if (AppNode == null)
            {
                AppStr = Strings.STR_UNKNOWN_MODULE;
            }
            else
            {
                Attribute = AppNode.Attributes["immersive"];
                if (Attribute != null)
                {
                    // TryParse accepts only "true"/"false" in any case; anything else, such as
                    // "1", leaves the flag false.
                    Boolean.TryParse(Attribute.Value, out ImmersiveApp);
                }

                if (ImmersiveApp == true)
                {
                    // For example, App text C:\apps\viewer.exe with immersive="true" gives
                    // "viewer.exe (immersive)".
                    AppStr = string.Format("{0} ({1})", Path.GetFileName(AppNode.InnerText), "immersive");
                }
                else
                {
                    AppStr = Path.GetFileName(AppNode.InnerText);
                }
            }

            // The headline is formatted with the code string and app name; audit mode uses the
            // audit wording instead of the exploit wording.
            string Message = string.Format((ExploitAction == ExploitAction.Audit ? Strings.STR_EMET_REPORTING_AUDIT_FMT : Strings.STR_EMET_REPORTING_EXPLOIT_FMT), ExploitCodeStr, AppStr);
            // Tags are stripped for the log text, while the unstripped Message is kept for the
            // tray display.
            string Report = Util.StripHtmlTags(Message) + Environment.NewLine + Environment.NewLine;

            AppNode = ExploitNode.SelectSingleNode("Message");
            if (AppNode == null)
            {
                Report += Strings.STR_UNKNOWN_MITIGATION_DETECTED;
            }
            else
            {
                Report += AppNode.InnerText;
            }

            XmlNode FilesNode = ExploitNode.SelectSingleNode("Files");
            if (FilesNode != null)
            {
                foreach (XmlNode FileNode in FilesNode.SelectNodes("File"))
                {
                    if (File.Exists(FileNode.InnerText))
                    {
                        FileInfo FileData = new FileInfo(FileNode.InnerText);
                        // Files with the name prefix or dump extension tested here are left out of
                        // the report entirely.
                        if (FileData.Name.StartsWith("emet_") || FileData.Extension.Equals(".dmp"))
                        {
                            continue;
                        }

                        Report += "  Input file \t: " + FileData.FullName + "\n";
                        try
                        {
                            using (System.IO.FileStream fs = FileData.OpenRead())
                            {
                                Byte[] MD5 = MD5Provider.ComputeHash(fs);
                                // The MD5 pass reads the stream to its end, so it is rewound
                                // before SHA1 hashes the same bytes.
                                fs.Position = 0;
                                Byte[] SHA1 = SHA1Provider.ComputeHash(fs);

                                // BitConverter gives "0A-1B-…"; removing the dashes yields a value
                                // such as "0x0A1B…".
                                Report += "  MD5 \t\t: 0x" + BitConverter.ToString(MD5).Replace("-", string.Empty) + "\n";
                                Report += "  SHA1 \t\t: 0x" + BitConverter.ToString(SHA1).Replace("-", string.Empty) + "\n";
                            }
                        }
                        catch (Exception e)
                        {
                            // On a read failure the file's path line stays in the report without
                            // hash lines.
                            Diagnostics.TraceError("Failed to compute file hashes: {0}", e);
                        }
                    }
                }
            }

            AppNode = ExploitNode.SelectSingleNode("Url");
            if (AppNode != null)
            {
                Report += "  Web address \t: " + AppNode.InnerText + "\n";

                // As with Code, a missing zone gives -1 and an unparsable one gives 0 before the
                // cast to UrlZone.
                int UrlZone = -1;
                Attribute = AppNode.Attributes["zone"];
                if (Attribute != null)
                {
                    Int32.TryParse(Attribute.Value, out UrlZone);
                }

                try
                {
                    using (InternetZoneManager ZoneMgr = new InternetZoneManager())
                    {
                        ZoneAttributes ZoneAttr = ZoneMgr.GetZoneAttributes((UrlZone)UrlZone);
                        Report += "  Url zone \t: " + ZoneAttr.DisplayName + "\n";
                    }
                }
                catch (Exception e)
                {
                    // A zone lookup failure drops only the zone line; the address line is already
                    // in the report.
                    Diagnostics.TraceError("Failed to extract the URL zone: {0}", e);
                }
            }

            // The request's SubCode is reused as the event sender. If the write fails, no tray
            // message or telemetry is sent.
            if (!LogEvent((EventLogClientSender)Request.SubCode, EventLogClientLevel.EVL_LEVEL_ERR, Report))
            {
                return false;
            }

            string TrayIconMsg = String.IsNullOrEmpty(CfgTrayIconMsg) ?
                Message :
                CfgTrayIconMsg;

            // The tray subsystem is looked up for the sender's process and session; when none is
            // found the message is simply not shown.
            ITrayIconActions TrayIconActions = DispatcherActions.GetSubsystemActions<ITrayIconActions>(Request.SenderProcessId, Request.SenderSessionId);
            if (TrayIconActions != null)
            {
                TrayIconActions.TrayIconDisplayMessage(TrayIconMsg);
            }

            // Telemetry gets the raw exploit node and the composed report text, including any
            // hashes and URL lines.
            ITelemetryActions TelemetryActions = DispatcherActions.GetSubsystemActions<ITelemetryActions>(Request.SenderProcessId, Request.SenderSessionId);
            if (TelemetryActions != null)
            {
                TelemetryActions.SendExploitTelemetryData(ExploitNode, Report);
            }

            return true;
        }

        /// <summary>
        /// Both the Level and Sender attributes must parse to defined enum values; for example
        /// Level="99" with no matching member fails the request without logging.
        /// </summary>
        private bool HandleEventRequest(SubsystemMessage Request)
        {
            XmlNode EventNode = Request.RequestBody[0];
            int EventLevel;
            
            XmlAttribute Attribute = EventNode.Attributes["Level"];
            if (Attribute == null || !Int32.TryParse(Attribute.Value, out EventLevel) || !Enum.IsDefined(typeof(EventLogClientLevel), EventLevel))
            {
                return false;
            }
            EventLogClientLevel Level = (EventLogClientLevel)EventLevel;

            int EventSender;
            Attribute = EventNode.Attributes["Sender"];
            if (Attribute == null || !Int32.TryParse(Attribute.Value, out EventSender) || !Enum.IsDefined(typeof(EventLogClientSender), EventSender))
            {
                return false;
            }
            EventLogClientSender Sender = (EventLogClientSender)EventSender;

            // The node's inner text is logged as is, with no formatting.
            return LogEvent(Sender, Level, EventNode.InnerText);
        }

        /// <summary>
        /// Handles report requests much like exploits but always uses the audit headline, logs at
        /// warning level, skips files, URL and telemetry, and adds the reporting component to the
        /// tray text.
        /// </summary>
        private bool HandleReportRequest(SubsystemMessage Request)
        {
            XmlNode ReportNode = Request.RequestBody[0];
            XmlAttribute Attribute = ReportNode.Attributes["Code"];
            int ReportCode = -1;
            if (Attribute != null)
            {
                Int32.TryParse(Attribute.Value, out ReportCode);
            }

            string ReportCodeStr = Util.ExploitReportCodesToString((ExploitReportCodes)ReportCode);

            string AppStr;
            Boolean ImmersiveApp = false;

            XmlNode AppNode = ReportNode.SelectSingleNode("App");
            if (AppNode == null)
            {
                AppStr = Strings.STR_UNKNOWN_MODULE;
            }
            else
            {
                Attribute = AppNode.Attributes["immersive"];
                if (Attribute != null)
                {
                    Boolean.TryParse(Attribute.Value, out ImmersiveApp);
                }

                if (ImmersiveApp == true)
                {
                    AppStr = string.Format("{0} ({1})", Path.GetFileName(AppNode.InnerText), "immersive");
                }
                else
                {
                    AppStr = Path.GetFileName(AppNode.InnerText);
                }
            }

            string Message = string.Format(Strings.STR_EMET_REPORTING_AUDIT_FMT, ReportCodeStr, AppStr);

            string Report = Util.StripHtmlTags(Message) + Environment.NewLine + Environment.NewLine;
            AppNode = ReportNode.SelectSingleNode("Message");
            if (AppNode == null)
            {
                Report += Strings.STR_UNKNOWN_MITIGATION_DETECTED;
            }
            else
            {
                Report += AppNode.InnerText;
            }

            // On a failed write the tray message is skipped too.
            if (!LogEvent((EventLogClientSender)Request.SubCode, EventLogClientLevel.EVL_LEVEL_WARN, Report))
            {
                //
                // Failed to log the event
                //
                return false;
            }

            AppNode = ReportNode.SelectSingleNode("Module");
            string ModuleStr;
            if (AppNode == null)
            {
                ModuleStr = Strings.STR_UNKNOWN_MODULE;
            }
            else
            {
                try
                {
                    // GetVersionInfo throws if the module path does not exist; the catch then
                    // falls back to the bare file name.
                    ModuleStr = FileVersionInfo.GetVersionInfo(AppNode.InnerText).FileDescription;
                }
                catch (Exception)
                {
                    ModuleStr = Path.GetFileName(AppNode.InnerText);
                }
            }

            // The tray text can carry markup, so the component line is joined with a line-break
            // tag rather than a newline.
            string TrayIconMsg = String.IsNullOrEmpty(CfgTrayIconMsg) ?
                Message + "<br>" + String.Format(Strings.STR_EMET_REPORTING_COMPONENT_FMT, ModuleStr) :
                CfgTrayIconMsg;

            ITrayIconActions TrayIconActions = DispatcherActions.GetSubsystemActions<ITrayIconActions>(Request.SenderProcessId, Request.SenderSessionId);
            if (TrayIconActions != null)
            {
                TrayIconActions.TrayIconDisplayMessage(TrayIconMsg);
            }

            return true;
        }
    }
}
