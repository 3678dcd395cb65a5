/*
 * Shared fixtures: Machine reads and writes the machine state the agent uses, and AgentHost runs a
 * live agent. Machine.Configure rewrites the registry values, and Events and WerReports list event
 * log entries and queued report folders so tests can compare before and after. Send wraps an XML
 * body in a SubsystemMessage and executes it over the session's AgentChannel, and WaitFor polls a
 * condition. AgentHost builds the agent on its own STA thread, blocks until the tray form is
 * shown, lets tests reach the UI thread through Invoke, and on Dispose closes the alerts and the
 * form and then waits for the thread to end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using HelperLib;
using HelperProcess;
using Microsoft.Win32;
using Xunit;

// The tests share the machine's registry, event log and the agent's channel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// The machine state the agent reads: its configuration, event log and WER queue.
    /// </summary>
    internal static class Machine
    {
        public const int AllReporting = 7;

        public static RegistryKey OpenLocalMachine()
        {
            // The 64-bit view is opened explicitly, so values land under the same keys whatever
            // the process's bitness.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }

        /// <summary>
        /// Replaces the agent's settings with the given ones; null leaves a value out.
        /// </summary>
        public static void Configure(int? reportingSettings = AllReporting, int? exploitAction = 0, string trayMessage = null, bool startHidden = false, int? extensionRegistered = null)
        {
            using (RegistryKey root = OpenLocalMachine())
            {
                // Values are replaced rather than keys deleted: Mono's registry keeps open keys
                // of a deleted tree.
                SetValue(root, @"Software\Microsoft\EMET\SysSettings", "ReportingSettings", reportingSettings);
                SetValue(root, @"Software\Microsoft\EMET\SysSettings", "ExploitAction", exploitAction);
                SetValue(root, @"Software\Microsoft\EMET\SysSettings", "AgentCustomMessage", trayMessage);
                SetValue(root, @"Software\Microsoft\EMET", "EMET_CE", extensionRegistered);
                // The start-hidden policy sits under the Policies key and is written only as 1;
                // false removes it.
                SetValue(root, @"Software\Policies\Microsoft\EMET\SysSettings", "AgentStartHidden", startHidden ? (int?)1 : null);
            }
        }

        private static void SetValue(RegistryKey root, string keyName, string valueName, object value)
        {
            using (RegistryKey key = root.CreateSubKey(keyName))
            {
                // Null deletes the value, and the false argument means a missing value is not an
                // error.
                if (value == null)
                {
                    key.DeleteValue(valueName, false);
                }
                else
                {
                    key.SetValue(valueName, value);
                }
            }
        }

        public static EventLogEntry[] Events()
        {
            // No Application log means there are no entries to list.
            if (!EventLog.Exists("Application"))
            {
                return new EventLogEntry[0];
            }

            // At most 21 reads: the filter lets the first 20 failures retry after 50 ms each, and
            // the 21st failure propagates.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (EventLog log = new EventLog("Application"))
                    {
                        // Only entries from the agent's source are kept, in log order, so a count
                        // taken earlier can be skipped by EventsAfter.
                        return log.Entries.Cast<EventLogEntry>().Where(e => e.Source == "EMET").ToArray();
                    }
                }
                catch (SystemException) when (attempt < 20)
                {
                    // Mono's file event log creates an entry's file before it writes it: read again.
                    Thread.Sleep(50);
                }
            }
        }

        public static EventLogEntry[] EventsAfter(int count)
        {
            // Entries are assumed to be only appended: with 3 entries before and 5 now, the last 2
            // are returned.
            return Events().Skip(count).ToArray();
        }

        /// <summary>
        /// The Report.txt of each report queued since the given folders were listed.
        /// </summary>
        public static string[] WerReportsAfter(string[] before)
        {
            // Folders are compared by path, and folders listed before are excluded.
            return WerReports().Except(before).Select(folder => File.ReadAllText(Path.Combine(folder, "Report.txt"))).ToArray();
        }

        public static string[] WerReports()
        {
            // WER_QUEUE_DIR overrides the default queue folder, and a missing folder counts as an
            // empty queue.
            string queue = Environment.GetEnvironmentVariable("WER_QUEUE_DIR") ?? "/tmp/wer-queue";
            return Directory.Exists(queue) ? Directory.GetDirectories(queue) : new string[0];
        }

        /// <summary>
        /// Sends a request to this session's agent on its channel, as another process would.
        /// </summary>
        public static SubsystemMessage Send(RequestCodes code, int subCode, string body, out bool result)
        {
            XmlDocument document = new XmlDocument();
            // The Body wrapper lets a request hold several elements, and its child node list
            // becomes the request body.
            document.LoadXml("<Body>" + body + "</Body>");
            SubsystemMessage request = new SubsystemMessage
            {
                Code = code,
                SubCode = subCode,
                ReplyType = RequestReplyType.WaitReply,
                RequestBody = document.DocumentElement.ChildNodes
            };

            // The channel is chosen by the current process's session id.
            using (AgentChannel channel = new AgentChannel(Process.GetCurrentProcess().SessionId))
            {
                result = channel.Execute(request);
            }
            // The request object is returned so callers can inspect it after Execute.
            return request;
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked first, so one that is already true returns at once;
            // otherwise it is polled every 50 ms until the time limit passes, which gives false.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// Runs the agent as Main does, through Program.CreateAgent, on a thread of its own.
    /// </summary>
    internal sealed class AgentHost : IDisposable
    {
        /// <summary>
        /// Form and Dispatcher are assigned on the UI thread and are set before the Shown event
        /// releases the constructor.
        /// </summary>
        public TrayIconForm Form;
        public Dispatcher Dispatcher;
        private readonly Thread UIThread;

        public AgentHost()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            UIThread = new Thread(() =>
            {
                Config config = new Config();
                config.Init(false, true);
                TrayIconForm form;
                Dispatcher = Program.CreateAgent(config, out form);
                // Form is assigned before Application.Run, so it is already set by the time Shown
                // fires and the constructor returns.
                form.Shown += (sender, e) => shown.Set();
                Form = form;
                Application.Run(form);
                // Deinitialize runs on the UI thread once the message loop ends.
                Dispatcher.Deinitialize();
            });
            // Windows Forms needs its UI thread in a single-threaded apartment.
            UIThread.SetApartmentState(ApartmentState.STA);
            UIThread.Start();
            // Waits up to 30 seconds for the form to be shown, and fails the test otherwise.
            Assert.True(shown.WaitOne(30000), "the agent did not start");
        }

        public T OnUI<T>(Func<T> action)
        {
            // Invoke runs the function on the UI thread and returns its result as an object, which
            // is cast back to T.
            return (T)Form.Invoke(action);
        }

        /// <summary>
        /// The texts of the alert windows open now.
        /// </summary>
        public string[] AlertTexts()
        {
            // Every open form other than the tray form counts as an alert, and the texts of its
            // labels are collected.
            return OnUI(() => Application.OpenForms.Cast<Form>()
                .Where(f => f != Form)
                .SelectMany(f => f.Controls.OfType<Label>())
                .Select(l => l.Text).ToArray());
        }

        public bool WaitForAlert(string text)
        {
            return Machine.WaitFor(() => AlertTexts().Any(t => t.Contains(text)));
        }

        public object Field(string name)
        {
            return Field(Form, name);
        }

        public static object Field(TrayIconForm form, string name)
        {
            // Reads a private instance field of the tray form through reflection.
            return typeof(TrayIconForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
        }

        public void Dispose()
        {
            // BeginInvoke queues the shutdown on the UI thread without waiting: alerts are closed
            // first, then uiOnClosing is called as for a user close, and the Join below waits up
            // to 30 seconds for the thread to finish.
            Form.BeginInvoke(new Action(() =>
            {
                foreach (Form alert in Application.OpenForms.Cast<Form>().Where(f => f != Form).ToArray())
                {
                    alert.Close();
                }
                Form.uiOnClosing(new FormClosingEventArgs(CloseReason.UserClosing, false));
            }));
            UIThread.Join(30000);
        }
    }
}
