/*
 * Exercises the helper library directly, without a running agent: error report queueing, trace
 * output filtered by a process-wide switch, hex and subject-alternative-name parsing, tag
 * stripping, event-log level and id mapping, and configuration reads. The tests use Machine from
 * Support.cs to list the report queue and to rewrite registry values, so each test records the
 * queue or switch state before acting and compares against it afterwards. Tests that change shared
 * state put it back: the trace test in a finally block, and the configuration test by calling
 * Machine.Configure with its defaults at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HelperLib;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    public class HelperLibTests
    {
        [Fact]
        public void WerReportIsQueuedOnceForEachParameterSet()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "crash data");
            // The queue is listed before submitting so the new folder can be found as a set
            // difference; folders already queued do not affect the check.
            string[] before = Machine.WerReports();
            // A fresh GUID as the first parameter value makes this report's text different from
            // any earlier run's.
            string unique = Guid.NewGuid().ToString();

            using (WerReport report = new WerReport(new WerReportOptions("EMET_TEST"), "Test event"))
            {
                report.SetParam(0, "First", unique);
                report.SetParam(1, "Second", "two");
                // The delete-when-done flag is what makes the temporary file disappear once the
                // report holds its own copy, which File.Exists checks below.
                report.AddFile(file, NativeMethods.WER_FILE_TYPE.WerFileTypeOther, NativeMethods.WER_FILE_FLAGS.WER_FILE_DELETE_WHEN_DONE);
                report.Submit();
            }

            // Assert.Single checks that exactly one new report folder appeared and returns its
            // path.
            string folder = Assert.Single(Machine.WerReports().Except(before));
            string text = File.ReadAllText(Path.Combine(folder, "Report.txt"));
            Assert.Contains("EventType=EMET_TEST", text);
            Assert.Contains("First=" + unique, text);
            Assert.Contains("Second=two", text);
            Assert.Equal("crash data", File.ReadAllText(Path.Combine(folder, Path.GetFileName(file))));
            Assert.False(File.Exists(file));

            // A second submission with the same event type and parameters must not add a folder,
            // so the queue still differs from the earlier listing by exactly one entry.
            using (WerReport again = new WerReport(new WerReportOptions("EMET_TEST"), "Test event"))
            {
                again.SetParam(0, "First", unique);
                again.SetParam(1, "Second", "two");
                again.Submit();
            }
            Assert.Single(Machine.WerReports().Except(before));
        }

        [Fact]
        public void DiagnosticsWritesByTheProcessSwitchLevel()
        {
            // AppSwitch is private and static, so it is read through reflection, and its level is
            // saved so the finally block can restore it for the rest of the process.
            TraceSwitch appSwitch = (TraceSwitch)typeof(Diagnostics).GetField("AppSwitch", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            TraceLevel level = appSwitch.Level;
            StringWriter output = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(output);
            // The listener joins the global Trace.Listeners collection and has to be removed
            // afterwards, or later tests would keep writing into this StringWriter.
            Trace.Listeners.Add(listener);
            try
            {
                appSwitch.Level = TraceLevel.Verbose;
                Diagnostics.TraceDebug("debug {0}", 42);
                listener.Flush();
                // Each traced line is expected to carry the process name, a space, an opening
                // bracket, the process id and a bar.
                string prefix = string.Format("{0} [{1}|", ProcessHelper.NameOfCurrentRunningProcess, Process.GetCurrentProcess().Id);
                Assert.Contains(prefix, output.ToString());
                Assert.Contains("debug 42", output.ToString());

                // Clearing the writer's buffer lets the next assertions see only what passes the
                // Error-level switch.
                output.GetStringBuilder().Clear();
                appSwitch.Level = TraceLevel.Error;
                Diagnostics.TraceWarning("a <b>warning</b>");
                Diagnostics.Print(TraceLevel.Info, "some information");
                listener.Flush();
                // With the switch at Error, both the warning and the Info message are dropped, so
                // nothing at all is written.
                Assert.Equal(string.Empty, output.ToString());

                Diagnostics.Print(TraceLevel.Error, "an <i>error</i>");
                listener.Flush();
                // The expected text lacks the <i> tags, so Print writes the message with its
                // markup removed.
                Assert.Contains("an error", output.ToString());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                appSwitch.Level = level;
            }
        }

        [Fact]
        public void HexStringToByteArrayTakesWholeHexBytesOnly()
        {
            // Each byte comes from two hex digits, in either case: "0a" gives 0x0A and "FF" gives
            // 0xFF.
            Assert.Equal(new byte[] { 0x0A, 0xFF, 0x10 }, Util.HexStringToByteArray("0aFF10"));
            // An odd digit count ("0aF" has three) and a non-hex digit ("g") both give null rather
            // than an exception.
            Assert.Null(Util.HexStringToByteArray("0aF"));
            Assert.Null(Util.HexStringToByteArray("0g"));
        }

        [Fact]
        public void SubjectAlternativeNamesGivePairs()
        {
            // Comma-separated name=value entries become one tuple each, and the space after each
            // comma is not part of the next name.
            Tuple<string, string>[] pairs = Util.get2TuplesFromSubjectAlternativeName("DNS Name=a.example, DNS Name=b.example");
            Assert.Equal(new[] { Tuple.Create("DNS Name", "a.example"), Tuple.Create("DNS Name", "b.example") }, pairs);

            // A trailing name with no value leaves an odd number of tokens, reported by an
            // exception whose message is STR_OddNumberTokens.
            Exception odd = Assert.ThrowsAny<Exception>(() => Util.get2TuplesFromSubjectAlternativeName("DNS Name=a.example, DNS Name"));
            Assert.Equal(Strings.STR_OddNumberTokens, odd.Message);
        }

        [Fact]
        public void StripHtmlTagsKeepsTheText()
        {
            Assert.Equal("DEP stopped app.exe", Util.StripHtmlTags("<b>DEP</b> stopped <i>app.exe</i>"));
        }

        [Fact]
        public void EventLogParamXformMapsLevelsAndIds()
        {
            EventLogEntryType type;
            int id;

            // Critical from the PKI sender maps to an Error entry with id 33; the other cases (12,
            // 20) show that the id depends on both sender and level.
            Util.EventLogParamXform(EventLogClientSender.PKISubsystem, EventLogClientLevel.Critical, out type, out id);
            Assert.Equal(EventLogEntryType.Error, type);
            Assert.Equal(33, id);

            Util.EventLogParamXform(EventLogClientSender.TrayIcon, EventLogClientLevel.Error, out type, out id);
            Assert.Equal(EventLogEntryType.Error, type);
            Assert.Equal(12, id);

            // Only the entry type is checked for the Service sender; its id is not asserted.
            Util.EventLogParamXform(EventLogClientSender.Service, EventLogClientLevel.Warning, out type, out id);
            Assert.Equal(EventLogEntryType.Warning, type);

            Util.EventLogParamXform(EventLogClientSender.Configuration, EventLogClientLevel.Informational, out type, out id);
            Assert.Equal(EventLogEntryType.Information, type);
            Assert.Equal(20, id);
        }

        [Fact]
        public void ConfigReadsStoredValuesElseDefaults()
        {
            Config config = new Config();
            // Reading settings before Init throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => config.GetReportingSettings());

            // With both values removed, Init must fall back to the defaults asserted below: event
            // log, tray notifications and telemetry, and the error-reporting exploit action.
            Machine.Configure(reportingSettings: null, exploitAction: null);
            Assert.True(config.Init(true, false));

            Assert.Equal(ReportingSettings.EventLog | ReportingSettings.EnableTrayIconNotifications | ReportingSettings.Telemetry, config.GetReportingSettings());
            Assert.Equal(ExploitAction.ErrorReporting, config.GetExploitActionSetting());
            Assert.Equal(string.Empty, config.GetTrayIconMsg());
            Assert.False(config.GetAgentStartHiddenPolicySetting());
            Assert.False(config.IsPKISystemRegistered());

            // The same Config object, without a second Init, returns the new values, so its
            // getters reflect registry changes made after Init.
            Machine.Configure(reportingSettings: 1, exploitAction: 1, trayMessage: "Call the help desk", startHidden: true, extensionRegistered: 1);

            // A stored reporting value of 1 gives EventLog alone, and an exploit action of 1 gives
            // Audit.
            Assert.Equal(ReportingSettings.EventLog, config.GetReportingSettings());
            Assert.Equal(ExploitAction.Audit, config.GetExploitActionSetting());
            Assert.Equal("Call the help desk", config.GetTrayIconMsg());
            Assert.True(config.GetAgentStartHiddenPolicySetting());
            Assert.True(config.IsPKISystemRegistered());
            // Restores the default configuration for the tests that follow.
            Machine.Configure();
        }
    }
}
