/*
 * Drives the reporting subsystem end to end. Each test writes the agent's settings with
 * Machine.Configure, starts an AgentHost and sends XML requests over the agent's channel as
 * another process would. It then checks the event log entries, alert windows and error report
 * folders that result. Event counts and report folder lists are taken before each request, so only
 * new output is examined. Exploit requests are checked under the default settings and under audit
 * mode with telemetry off and a custom tray message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using HelperLib;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    public class ReportingTests
    {
        /// <summary>
        /// Requests are sent with the Service sender's value as their sub-code.
        /// </summary>
        private const int Service = (int)EventLogClientSender.Service;

        [Fact]
        public void EventRequestWritesAnEntryOfItsLevel()
        {
            Machine.Configure();
            using (new AgentHost())
            {
                int before = Machine.Events().Length;
                bool result;

                // Level 1 from sender 1 becomes a Warning entry with instance id 11, and the
                // element's text becomes the message.
                Machine.Send(RequestCodes.RC_REPORTING, Service, "<Event Level=\"1\" Sender=\"1\">disk is full</Event>", out result);
                Assert.True(result);
                EventLogEntry entry = Assert.Single(Machine.EventsAfter(before));
                Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
                Assert.Equal("disk is full", entry.Message);
                Assert.Equal(11, entry.InstanceId);

                // A level or sender value outside the known ones fails the request and writes no
                // entry, so the first request's entry is still the only new one.
                Machine.Send(RequestCodes.RC_REPORTING, Service, "<Event Level=\"9\" Sender=\"1\">no level</Event>", out result);
                Assert.False(result);
                Machine.Send(RequestCodes.RC_REPORTING, Service, "<Event Level=\"1\" Sender=\"9\">no sender</Event>", out result);
                Assert.False(result);
                Assert.Single(Machine.EventsAfter(before));
            }
        }

        private static string ExploitRequest(string app, string file)
        {
            // A file named emet_x is placed beside the real one and listed in the request; the
            // tests expect the log entry never to mention it.
            string skipped = Path.Combine(Path.GetDirectoryName(file), "emet_x");
            File.WriteAllText(skipped, "skipped");
            // The tests expect code 4 to give EAF messages, and zone 3's display name is looked up
            // in the registry.
            return "<Exploit Code=\"4\"><App>" + app + "</App><Message>Export table read from shellcode</Message>" +
                "<Files><File>" + file + "</File><File>" + skipped + "</File></Files>" +
                "<Url zone=\"3\">http://attacker.example/page</Url></Exploit>";
        }

        [Fact]
        public void ExploitRequestLogsNotifiesAndSendsTelemetry()
        {
            Machine.Configure();
            using (RegistryKey root = Machine.OpenLocalMachine())
            using (RegistryKey zone = root.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones\3"))
            {
                // The entry's Url zone line shows this display name for zone 3.
                zone.SetValue("DisplayName", "Internet");
            }
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "page.html");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<script>spray()</script>");
            string name = Guid.NewGuid().ToString("N");
            // A fresh GUID as the app name makes the alert and report text unique to this run;
            // messages show only the file name, without the folder.
            string app = "/opt/browser/" + name + ".exe";

            using (AgentHost agent = new AgentHost())
            {
                int events = Machine.Events().Length;
                string[] reports = Machine.WerReports();
                bool result;

                Machine.Send(RequestCodes.RC_REPORTING, Service, ExploitRequest(app, file), out result);

                Assert.True(result);
                EventLogEntry entry = Assert.Single(Machine.EventsAfter(events));
                Assert.Equal(EventLogEntryType.Error, entry.EntryType);
                Assert.StartsWith("EAF mitigation stopped an attack on " + name + ".exe.", entry.Message);
                Assert.Contains("Export table read from shellcode", entry.Message);
                // The entry carries the MD5 and SHA1 of the listed file as uppercase hex with a 0x
                // prefix.
                using (MD5 md5 = MD5.Create())
                using (SHA1 sha1 = SHA1.Create())
                {
                    byte[] data = File.ReadAllBytes(file);
                    Assert.Contains("MD5 \t\t: 0x" + BitConverter.ToString(md5.ComputeHash(data)).Replace("-", ""), entry.Message);
                    Assert.Contains("SHA1 \t\t: 0x" + BitConverter.ToString(sha1.ComputeHash(data)).Replace("-", ""), entry.Message);
                }
                Assert.DoesNotContain("emet_x", entry.Message);
                Assert.Contains("Web address \t: http://attacker.example/page", entry.Message);
                Assert.Contains("Url zone \t: Internet", entry.Message);

                // The alert window appears on the agent's UI thread, so its text is polled for up
                // to ten seconds.
                Assert.True(agent.WaitForAlert("EAF mitigation stopped an attack on " + name + ".exe."));

                // Telemetry is on by default, so exactly one new report is queued, carrying the
                // exploit event type, the application name and the mitigation.
                string report = Assert.Single(Machine.WerReportsAfter(reports));
                Assert.Contains("EventType=EMET_40_EXPLOIT", report);
                Assert.Contains("ApplicationName=" + name + ".exe", report);
                Assert.Contains("Mitigation=EAF", report);
            }
        }

        [Fact]
        public void ExploitRequestFollowsAuditTrayTextAndTelemetrySettings()
        {
            // Telemetry is left out of the reporting flags and exploit action 1 selects audit, so
            // the entry is marked audit only, the alert shows the custom message, and no report is
            // queued.
            Machine.Configure(reportingSettings: (int)(ReportingSettings.EventLog | ReportingSettings.EnableTrayIconNotifications), exploitAction: 1, trayMessage: "Call the help desk");
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "page.html");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "page");

            using (AgentHost agent = new AgentHost())
            {
                int events = Machine.Events().Length;
                string[] reports = Machine.WerReports();
                bool result;

                Machine.Send(RequestCodes.RC_REPORTING, Service, ExploitRequest("/opt/browser/" + Guid.NewGuid().ToString("N") + ".exe", file), out result);

                EventLogEntry entry = Assert.Single(Machine.EventsAfter(events));
                Assert.Contains(".exe (audit only", entry.Message);
                Assert.True(agent.WaitForAlert("Call the help desk"));
                Assert.Empty(Machine.WerReportsAfter(reports));
            }
        }

        [Fact]
        public void ReportRequestLogsAuditAndNamesTheComponent()
        {
            Machine.Configure();
            using (AgentHost agent = new AgentHost())
            {
                int before = Machine.Events().Length;
                bool result;

                // Code 0 is expected to give the DEP text; as an audit it is a Warning entry, and
                // the alert names only the module's file name.
                Machine.Send(RequestCodes.RC_REPORTING, Service, "<Report Code=\"0\"><App>/opt/app/app.exe</App><Module>/opt/app/plugin.dll</Module></Report>", out result);

                Assert.True(result);
                EventLogEntry entry = Assert.Single(Machine.EventsAfter(before));
                Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
                Assert.StartsWith("DEP check was triggered in app.exe (audit only", entry.Message);
                Assert.Contains(Strings.STR_UNKNOWN_MITIGATION_DETECTED, entry.Message);
                Assert.True(agent.WaitForAlert("Component: plugin.dll"));
            }
        }

        [Fact]
        public void LogEventWritesNothingWhileTheEventLogIsOff()
        {
            // Tray notifications only, without the event log flag.
            Machine.Configure(reportingSettings: (int)ReportingSettings.EnableTrayIconNotifications);
            using (AgentHost agent = new AgentHost())
            {
                int before = Machine.Events().Length;
                IReportingActions reporting = agent.Dispatcher.GetSubsystemActions<IReportingActions>();

                // LogEvent still returns true while the event log is off, but writes no entry.
                Assert.True(reporting.LogEvent(EventLogClientSender.Service, EventLogClientLevel.Error, "not written"));
                Assert.Empty(Machine.EventsAfter(before));
            }
        }

        [Fact]
        public void PKITelemetryIsQueuedAsAReport()
        {
            Machine.Configure();
            using (AgentHost agent = new AgentHost())
            {
                string[] before = Machine.WerReports();
                XmlDocument pki = new XmlDocument();
                string name = Guid.NewGuid().ToString("N") + ".exe";
                string app = "/opt/browser/" + name;
                // The PKI element gives the rule and TLD, and the app path in Params gives the
                // report's application name without its folder.
                pki.LoadXml("<PKI><Rule>RuleValidForOtherTopTLD</Rule><Tld>com</Tld><Params><App>" + app + "</App></Params></PKI>");

                // The second argument appears in the report as the root CA thumbprint parameter.
                agent.Dispatcher.GetSubsystemActions<ITelemetryActions>().SendPKITelemetryData(pki.DocumentElement, "ABCDEF");

                string folder = Assert.Single(Machine.WerReports().Except(before));
                string report = File.ReadAllText(Path.Combine(folder, "Report.txt"));
                Assert.Contains("EventType=EMET_40_PKI", report);
                Assert.Contains("P0.ApplicationName=" + name, report);
                Assert.Contains("P3.Type=RuleValidForOtherTopTLD", report);
                Assert.Contains("P4.TLD=com", report);
                Assert.Contains("P6.RootCAThumbprint=ABCDEF", report);
                // The XML itself is attached as a file in the report folder.
                string xml = File.ReadAllText(Directory.GetFiles(folder, "*.xml").Single());
                Assert.Contains("<Tld>com</Tld>", xml);
            }
        }
    }
}
