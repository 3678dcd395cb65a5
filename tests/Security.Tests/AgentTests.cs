/*
 * xUnit tests that start the agent through AgentHost on a machine set up by Machine.Configure,
 * then drive it through its tray icon, menu items and tray messages. Tests that touch the form
 * read its controls by field name through Field, and most of them do so inside agent.OnUI, so
 * renaming those fields breaks the tests. Event-log checks compare against a count taken before
 * the action, so only entries added by that action are seen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HelperLib;
using HelperProcess;
using Xunit;

namespace Security.Tests
{
    public class AgentTests
    {
        [Fact]
        public void TrayMessageFromAnotherProcessOpensAnAlert()
        {
            Machine.Configure();
            using (AgentHost agent = new AgentHost())
            {
                Assert.True(((NotifyIcon)agent.Field("TrayIcon")).Visible);
                // The markup is expected to reach the alert as plain text, with <b> dropped and
                // <br> turned into a newline, which is the text awaited next.
                Assert.True(TrayIconSubsystemClient.TrayIconDisplayMessageQuick("Blocked <b>evil.exe</b><br>by DEP"));
                Assert.True(agent.WaitForAlert("Blocked evil.exe" + Environment.NewLine + "by DEP"));
            }
        }

        [Fact]
        public void SubsystemsInitializeWithoutAMachineConfiguration()
        {
            TrayIconForm form;
            // Null creates the agent with no machine configuration; the form comes back through
            // the out parameter.
            Dispatcher dispatcher = Program.CreateAgent(null, out form);
            try
            {
                Assert.True(((NotifyIcon)AgentHost.Field(form, "TrayIcon")).Visible);
            }
            finally
            {
                // Deinitialize runs in finally, so a failed assertion still stops the subsystems.
                dispatcher.Deinitialize();
            }
        }

        [Fact]
        public void TrayMessageIsDroppedWhileNotificationsAreOff()
        {
            // Every reporting flag except tray notifications. Sending still succeeds; only the
            // alert must be withheld.
            Machine.Configure(reportingSettings: Machine.AllReporting & ~(int)ReportingSettings.EnableTrayIconNotifications);
            using (AgentHost agent = new AgentHost())
            {
                Assert.True(TrayIconSubsystemClient.TrayIconDisplayMessageQuick("not shown"));
                Assert.False(agent.WaitForAlert("not shown"));
            }
        }

        [Fact]
        public void StartHiddenPolicyHidesTheTrayIcon()
        {
            Machine.Configure(startHidden: true);
            using (AgentHost agent = new AgentHost())
            {
                Assert.False(agent.OnUI(() => ((NotifyIcon)agent.Field("TrayIcon")).Visible));
            }
        }

        [Fact]
        public void HideMenuHidesTheIconAndLogsIt()
        {
            Machine.Configure();
            using (AgentHost agent = new AgentHost())
            {
                // Taken before the click so that exactly one new entry, the hide notice, is
                // expected.
                int before = Machine.Events().Length;
                agent.OnUI(() => { ((ToolStripMenuItem)agent.Field("mnuHideTrayIcon")).PerformClick(); return 0; });

                Assert.False(agent.OnUI(() => ((NotifyIcon)agent.Field("TrayIcon")).Visible));
                EventLogEntry entry = Assert.Single(Machine.EventsAfter(before));
                Assert.Equal(EventLogEntryType.Information, entry.EntryType);
                Assert.Equal(Strings.STR_AGENT_HIDDEN, entry.Message);
            }
        }

        [Fact]
        public void OpenMenuStartsTheGuiBesideTheAgent()
        {
            Machine.Configure();
            using (AgentHost agent = new AgentHost())
            {
                agent.OnUI(() => { ((ToolStripMenuItem)agent.Field("mnuOpenEMET")).PerformClick(); return 0; });

                // The GUI is found by its command line read from /proc, so the wait can only
                // succeed where /proc exists.
                Func<Process> gui = () => Process.GetProcesses().FirstOrDefault(p => CommandLine(p).Contains("EMET_GUI.exe"));
                Assert.True(Machine.WaitFor(() => gui() != null));
                // Kills the started GUI so that it does not outlive the test.
                gui().Kill();
            }
        }

        private static string CommandLine(Process process)
        {
            try
            {
                // The /proc cmdline separates arguments with NUL bytes; Contains still finds the
                // executable's name inside it.
                return File.ReadAllText("/proc/" + process.Id + "/cmdline");
            }
            catch (Exception)
            {
                // Processes that have exited or cannot be read count as having an empty command
                // line.
                return string.Empty;
            }
        }

        [Fact]
        public void ExecuteIsFalseWithoutAServer()
        {
            using (TrayIconSubsystemClient client = new TrayIconSubsystemClient(-1))
            {
                // With no listener, the send reports false instead of throwing.
                Assert.False(client.TrayIconDisplayMessage("nobody listens"));
            }
        }

        [Fact]
        public void DefaultLookAndFeelRaisesStyleChangedOnce()
        {
            DefaultLookAndFeel lookAndFeel = new DefaultLookAndFeel();
            int raised = 0;
            lookAndFeel.StyleChanged += (sender, e) => raised++;

            lookAndFeel.SetDefaultLookAndFeel();
            // The second call with the same skin must not raise StyleChanged again, so the count
            // stays at 1.
            lookAndFeel.SetDefaultLookAndFeel();

            Assert.Equal(1, raised);
            Assert.Equal(DefaultLookAndFeel.NormalSkinName, DevExpress.LookAndFeel.UserLookAndFeel.Default.SkinName);
        }
    }
}
