/*
 * Queues message text from DisplayMessage requests, then shows each queued message as an alert
 * popup from the tray icon and empties the queue once the UI thread is woken. Initialize reads the
 * reporting settings and the start-hidden policy from the machine config, but only in the second
 * and third init stages. Alerts are dropped unless EnableTrayIconNotifications is set. The tray
 * menu and a double-click start EMET_GUI.exe from this process's own directory, and Hide hides the
 * icon and logs that event. uiOnInit must run before any message arrives, because queueing calls
 * uiActions.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraBars.Alerter;
using DevExpress.XtraEditors;
using System.Diagnostics;
using System.IO;
using HelperLib;
using System.Xml;

namespace HelperProcess
{
    public partial class TrayIconForm : DevExpress.XtraBars.Ribbon.RibbonForm, IHelperSubsystem, IUIActionsNotification, ITrayIconActions
    {
        IUIActions uiActions { get; set; }
        /// <summary>
        /// TrayIconDisplayMessage fills this list and uiDisplayTrayIconMessage drains it, and both
        /// lock the list.
        /// </summary>
        ArrayList TrayIconMsgList = new ArrayList();
        ReportingSettings RepSet;
        IReportingActions Reporting;

        public TrayIconForm()
        {
            InitializeComponent();
            TrayIcon.Text = Strings.STR_TRAYICON_TEXT_TITLE;
        }

        public bool Initialize(IDispatcherActions DispActions, SubsystemInitStage Stage)
        {
            // The icon stays visible in the first stage, when the config is null, or when the
            // policy read throws.
            bool AgentSetting = true;
            if ((Stage == SubsystemInitStage.DaInitializeSecondStage) || (Stage == SubsystemInitStage.DaInitializeThirdStage))
            {
                var Config = DispActions.GetMachineConfig();
                if (Config != null) lock (Config)
                {
                    try
                    {
                        if (Config != null)
                        {
                            RepSet = Config.GetReportingSettings();
                            // A true start-hidden policy means the icon should not be shown, so
                            // the value is negated.
                            AgentSetting = !Config.GetAgentStartHiddenPolicySetting();
                        }
                    }
                    catch (Exception) { }
                }
                Reporting = (IReportingActions)DispActions.daFindSubsystemInterface(typeof(IReportingActions));
            }
            TrayIcon.Visible = AgentSetting;
            return true;
        }

        public RequestHandlingKind CanHandleRequest(RequestStruct Request)
        {
            if (Request.Code == RequestCodes.DisplayMessage)
                return RequestHandlingKind.DataProcessing;
            return RequestHandlingKind.CannotHandle;
        }

        public void TrayIconDisplayMessage(string msg)
        {
            // RepSet is zero until a later init stage sets it, so messages that arrive before then
            // are dropped.
            if ((RepSet & ReportingSettings.EnableTrayIconNotifications) == 0)
                return;
            lock (TrayIconMsgList)
            {
                TrayIconMsgList.Add(msg);
            }
            // uiActions is only set in uiOnInit.
            uiActions.uiWakeUp();
        }

        public void Execute(RequestStruct Request)
        {
            // Only the first body node is read, and it is ignored unless it is named Message.
            XmlNode ReqMsg = Request.Body[0];
            if (ReqMsg.Name != "Message")
                return;
            TrayIconDisplayMessage(ReqMsg.InnerText);
        }

        public void Deinitialize()
        {
        }

        public void uiOnInit(IUIActions uiActions)
        {
            this.uiActions = uiActions;
        }

        public void uiOnAppMsg(int Msg)
        {
            if (Msg == Dispatcher.WM_APP_WAKEUP)
                uiDisplayTrayIconMessage();
        }

        private void uiDisplayTrayIconMessage()
        {
            DefaultLookAndFeel.Instance.SetDefaultLookAndFeel();
            if ((RepSet & ReportingSettings.EnableTrayIconNotifications) == 0)
                return;
            lock (TrayIconMsgList)
            {
                foreach (var m in TrayIconMsgList)
                {
                    // Every alert uses the first image in imageCollection1 as its icon.
                    TrayIconAlertControl.Show(this, Strings.STR_EMET_VERSION, m as string, imageCollection1.Images[0]);
                }
                TrayIconMsgList.Clear();
            }
        }

        public void uiOnShown()
        {
            gbDebug.Hide();
            // The form only hosts the tray icon and its alerts, so it stays hidden.
            this.Hide();
        }

        public void uiOnClosing(FormClosingEventArgs e)
        {
            this.Close();
        }

        private void mnuHideTrayIcon_Click(object sender, EventArgs e)
        {
            TrayIcon.Visible = false;
            if (Reporting != null)
                Reporting.LogEvent(EventLogClientSender.TrayIcon, EventLogClientLevel.Informational, Strings.STR_AGENT_HIDDEN);
        }

        private void mnuOpenEMET_Click(object sender, EventArgs e)
        {
            // EMET_GUI.exe is expected in the same folder as this process's executable.
            String FullPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            using (Process rProcess = new Process())
            try {
                rProcess.StartInfo.FileName = Path.Combine(FullPath, "EMET_GUI.exe");
                // Launch failures are caught and ignored.
                rProcess.Start();
            }
            catch (Exception) { }
        }

        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            mnuOpenEMET_Click(sender, e);
        }

    }
}
