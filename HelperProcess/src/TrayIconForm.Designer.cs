namespace HelperProcess
{
    partial class TrayIconForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.ContextMenuStrip TrayIconMenu;
        private System.Windows.Forms.ToolStripMenuItem mnuOpenEMET;
        private System.Windows.Forms.ToolStripMenuItem mnuHideTrayIcon;
        private System.Windows.Forms.NotifyIcon TrayIcon;
        private DevExpress.XtraBars.Alerter.AlertControl TrayIconAlertControl;
        private DevExpress.XtraEditors.GroupControl gbDebug;
        private DevExpress.XtraEditors.MemoEdit txtMessages;
        private DevExpress.XtraBars.Ribbon.RibbonControl ribbonControl1;
        private DevExpress.Utils.ImageCollection imageCollection1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TrayIconForm));
            this.TrayIconMenu = new System.Windows.Forms.ContextMenuStrip();
            this.mnuOpenEMET = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHideTrayIcon = new System.Windows.Forms.ToolStripMenuItem();
            this.TrayIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.TrayIconAlertControl = new DevExpress.XtraBars.Alerter.AlertControl();
            this.imageCollection1 = new DevExpress.Utils.ImageCollection();
            this.gbDebug = new DevExpress.XtraEditors.GroupControl();
            this.txtMessages = new DevExpress.XtraEditors.MemoEdit();
            this.ribbonControl1 = new DevExpress.XtraBars.Ribbon.RibbonControl();
            this.TrayIconMenu.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.imageCollection1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gbDebug)).BeginInit();
            this.gbDebug.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txtMessages.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ribbonControl1)).BeginInit();
            this.SuspendLayout();
            // 
            // TrayIconMenu
            // 
            this.TrayIconMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[]
            {
                this.mnuOpenEMET,
                this.mnuHideTrayIcon
            });
            this.TrayIconMenu.Name = "tray_icon";
            this.TrayIconMenu.Size = new System.Drawing.Size(138, 48);
            this.TrayIconMenu.Text = "&Open EMET";
            // 
            // mnuOpenEMET
            // 
            this.mnuOpenEMET.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.mnuOpenEMET.Name = "mnuOpenEMET";
            this.mnuOpenEMET.Size = new System.Drawing.Size(137, 22);
            this.mnuOpenEMET.Text = "&Open EMET";
            this.mnuOpenEMET.Click += new System.EventHandler(this.mnuOpenEMET_Click);
            // 
            // mnuHideTrayIcon
            // 
            this.mnuHideTrayIcon.Name = "mnuHideTrayIcon";
            this.mnuHideTrayIcon.Size = new System.Drawing.Size(137, 22);
            this.mnuHideTrayIcon.Text = "&Hide";
            this.mnuHideTrayIcon.Click += new System.EventHandler(this.mnuHideTrayIcon_Click);
            // 
            // TrayIcon
            // 
            this.TrayIcon.ContextMenuStrip = this.TrayIconMenu;
            this.TrayIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("TrayIcon.Icon")));
            this.TrayIcon.Text = "EMET";
            this.TrayIcon.DoubleClick += new System.EventHandler(this.TrayIcon_DoubleClick);
            // 
            // TrayIconAlertControl
            // 
            this.TrayIconAlertControl.AutoHeight = true;
            this.TrayIconAlertControl.FormMaxCount = 7;
            this.TrayIconAlertControl.Images = this.imageCollection1;
            this.TrayIconAlertControl.ShowPinButton = false;
            // 
            // imageCollection1
            // 
            this.imageCollection1.ImageSize = new System.Drawing.Size(32, 32);
            this.imageCollection1.ImageStream = ((DevExpress.Utils.ImageCollectionStreamer)(resources.GetObject("imageCollection1.ImageStream")));
            this.imageCollection1.Images.SetKeyName(0, "EmetSmall.ico");
            // 
            // gbDebug
            // 
            this.gbDebug.Controls.Add(this.txtMessages);
            this.gbDebug.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbDebug.Location = new System.Drawing.Point(0, 32);
            this.gbDebug.Name = "gbDebug";
            this.gbDebug.Padding = new System.Windows.Forms.Padding(3);
            this.gbDebug.Size = new System.Drawing.Size(635, 352);
            this.gbDebug.TabIndex = 4;
            this.gbDebug.Text = "Debug";
            // 
            // txtMessages
            // 
            this.txtMessages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtMessages.Location = new System.Drawing.Point(5, 24);
            this.txtMessages.Name = "txtMessages";
            this.txtMessages.Properties.ReadOnly = true;
            this.txtMessages.Properties.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtMessages.Properties.WordWrap = false;
            this.txtMessages.Size = new System.Drawing.Size(625, 323);
            this.txtMessages.TabIndex = 3;
            // 
            // ribbonControl1
            // 
            this.ribbonControl1.ExpandCollapseItem.Id = 0;
            this.ribbonControl1.Items.AddRange(new DevExpress.XtraBars.BarItem[]
            {
                this.ribbonControl1.ExpandCollapseItem
            });
            this.ribbonControl1.Location = new System.Drawing.Point(0, 0);
            this.ribbonControl1.MaxItemId = 1;
            this.ribbonControl1.Name = "ribbonControl1";
            this.ribbonControl1.RibbonStyle = DevExpress.XtraBars.Ribbon.RibbonControlStyle.MacOffice;
            this.ribbonControl1.ShowApplicationButton = DevExpress.Utils.DefaultBoolean.False;
            this.ribbonControl1.ShowExpandCollapseButton = DevExpress.Utils.DefaultBoolean.False;
            this.ribbonControl1.ShowFullScreenButton = DevExpress.Utils.DefaultBoolean.False;
            this.ribbonControl1.ShowPageHeadersMode = DevExpress.XtraBars.Ribbon.ShowPageHeadersMode.ShowOnMultiplePages;
            this.ribbonControl1.ShowToolbarCustomizeItem = false;
            this.ribbonControl1.Size = new System.Drawing.Size(635, 32);
            this.ribbonControl1.Toolbar.ShowCustomizeItem = false;
            // 
            // TrayIconForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(635, 384);
            this.Controls.Add(this.gbDebug);
            this.Controls.Add(this.ribbonControl1);
            this.Name = "TrayIconForm";
            this.Ribbon = this.ribbonControl1;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "TrayIconForm";
            this.TrayIconMenu.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.imageCollection1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gbDebug)).EndInit();
            this.gbDebug.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.txtMessages.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ribbonControl1)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
