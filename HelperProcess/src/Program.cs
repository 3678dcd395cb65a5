/*
 * Starts the agent. It opens the machine configuration, builds and initializes the subsystems
 * around the tray form, runs that form's message loop, and deinitializes the subsystems
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using HelperLib;
using ReportingSubsystem;
using TelemetrySubsystem;

namespace HelperProcess
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Config config = new Config();
            // Opens the key writable and creates it when missing. If it still cannot be opened,
            // every later Config read throws InvalidOperationException.
            config.Init(false, true);

            TrayIconForm form;
            Dispatcher dispatcher = CreateAgent(config, out form);

            // Ctrl+C closes the form; the subsystems are let go once its message loop ends.
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                // The handler runs on another thread, so the close is posted to the form's thread.
                form.BeginInvoke(new Action(() => form.uiOnClosing(new FormClosingEventArgs(CloseReason.UserClosing, false))));
            };

            Application.Run(form);
            dispatcher.Deinitialize();
        }

        /// <summary>
        /// Builds the agent's subsystems on the calling thread, which runs the form's messages,
        /// and initializes them.
        /// </summary>
        public static Dispatcher CreateAgent(Config config, out TrayIconForm form)
        {
            TrayIconForm trayForm = new TrayIconForm();
            trayForm.Shown += (sender, e) => trayForm.uiOnShown();

            Dispatcher dispatcher = new Dispatcher(config);
            dispatcher.Register(new ReportingSubsystemClass());
            dispatcher.Register(new TelemetrySubsystemClass());
            dispatcher.Register(trayForm);
            dispatcher.Register(new PKIPinningSubsystemClass());
            dispatcher.Register(new PKIPinningSubsystem.PKIPinningSubsystemClass());
            // Registration order is the order of initialization and dispatch. Registered last, the
            // channel starts listening only after every other subsystem has finished the Normal
            // stage.
            dispatcher.Register(new AgentChannel(Process.GetCurrentProcess().SessionId));
            dispatcher.Initialize();

            form = trayForm;
            return dispatcher;
        }
    }
}
