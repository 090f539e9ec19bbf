namespace ZentaNexServerManager
{
  partial class MainWnd
  {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( MainWnd ) );
      this.btnClose = new System.Windows.Forms.Button();
      this.groupBoxApplicationControlPanel = new System.Windows.Forms.GroupBox();
      this.btnRefresh = new System.Windows.Forms.Button();
      this.btnStop = new System.Windows.Forms.Button();
      this.btnStart = new System.Windows.Forms.Button();
      this.dgServices = new System.Windows.Forms.DataGridView();
      this.btnMin = new System.Windows.Forms.Button();
      this.notifyIcon = new System.Windows.Forms.NotifyIcon( this.components );
      this.groupBoxApplicationControlPanel.SuspendLayout();
      ( (System.ComponentModel.ISupportInitialize)( this.dgServices ) ).BeginInit();
      this.SuspendLayout();
      // 
      // btnClose
      // 
      resources.ApplyResources( this.btnClose, "btnClose" );
      this.btnClose.Name = "btnClose";
      this.btnClose.UseVisualStyleBackColor = true;
      this.btnClose.Click += new System.EventHandler( this.btnClose_Click );
      // 
      // groupBoxApplicationControlPanel
      // 
      resources.ApplyResources( this.groupBoxApplicationControlPanel, "groupBoxApplicationControlPanel" );
      this.groupBoxApplicationControlPanel.Controls.Add( this.btnRefresh );
      this.groupBoxApplicationControlPanel.Controls.Add( this.btnStop );
      this.groupBoxApplicationControlPanel.Controls.Add( this.btnStart );
      this.groupBoxApplicationControlPanel.Controls.Add( this.dgServices );
      this.groupBoxApplicationControlPanel.Name = "groupBoxApplicationControlPanel";
      this.groupBoxApplicationControlPanel.TabStop = false;
      // 
      // btnRefresh
      // 
      resources.ApplyResources( this.btnRefresh, "btnRefresh" );
      this.btnRefresh.BackColor = System.Drawing.SystemColors.Control;
      this.btnRefresh.Image = global::ZentaNexServerManager.Resource.refresh_16;
      this.btnRefresh.Name = "btnRefresh";
      this.btnRefresh.Tag = "Refresh";
      this.btnRefresh.UseVisualStyleBackColor = false;
      this.btnRefresh.Click += new System.EventHandler( this.btnRefresh_Click );
      // 
      // btnStop
      // 
      resources.ApplyResources( this.btnStop, "btnStop" );
      this.btnStop.BackColor = System.Drawing.SystemColors.Control;
      this.btnStop.Image = global::ZentaNexServerManager.Resource.stop_16;
      this.btnStop.Name = "btnStop";
      this.btnStop.Tag = "Stop";
      this.btnStop.UseVisualStyleBackColor = false;
      this.btnStop.Click += new System.EventHandler( this.btnStop_Click );
      // 
      // btnStart
      // 
      resources.ApplyResources( this.btnStart, "btnStart" );
      this.btnStart.BackColor = System.Drawing.SystemColors.Control;
      this.btnStart.Image = global::ZentaNexServerManager.Resource.play_16;
      this.btnStart.Name = "btnStart";
      this.btnStart.Tag = "Start";
      this.btnStart.UseVisualStyleBackColor = false;
      this.btnStart.Click += new System.EventHandler( this.btnStart_Click );
      // 
      // dgServices
      // 
      resources.ApplyResources( this.dgServices, "dgServices" );
      this.dgServices.AllowUserToAddRows = false;
      this.dgServices.AllowUserToDeleteRows = false;
      this.dgServices.AllowUserToResizeRows = false;
      this.dgServices.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
      this.dgServices.MultiSelect = false;
      this.dgServices.Name = "dgServices";
      this.dgServices.ReadOnly = true;
      this.dgServices.RowHeadersVisible = false;
      this.dgServices.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
      this.dgServices.SelectionChanged += new System.EventHandler( this.dgServices_SelectionChanged );
      // 
      // btnMin
      // 
      resources.ApplyResources( this.btnMin, "btnMin" );
      this.btnMin.Name = "btnMin";
      this.btnMin.UseVisualStyleBackColor = true;
      this.btnMin.Click += new System.EventHandler( this.btnMin_Click );
      // 
      // notifyIcon
      // 
      this.notifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
      resources.ApplyResources( this.notifyIcon, "notifyIcon" );
      this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler( this.notifyIcon_MouseDoubleClick );
      // 
      // MainWnd
      // 
      resources.ApplyResources( this, "$this" );
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add( this.btnMin );
      this.Controls.Add( this.btnClose );
      this.Controls.Add( this.groupBoxApplicationControlPanel );
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.Name = "MainWnd";
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler( this.MainWnd_FormClosed );
      this.Load += new System.EventHandler( this.MainWnd_Load );
      this.Resize += new System.EventHandler( this.MainWnd_Resize );
      this.groupBoxApplicationControlPanel.ResumeLayout( false );
      ( (System.ComponentModel.ISupportInitialize)( this.dgServices ) ).EndInit();
      this.ResumeLayout( false );

    }

    #endregion

    private System.ServiceProcess.ServiceController activeService;
    private System.Windows.Forms.Button btnClose;
    private System.Windows.Forms.GroupBox groupBoxApplicationControlPanel;
    private System.Windows.Forms.Button btnStop;
    private System.Windows.Forms.Button btnStart;
    private System.Windows.Forms.DataGridView dgServices;
    private System.Windows.Forms.Button btnMin;
    private System.Windows.Forms.Button btnRefresh;
    private System.Windows.Forms.NotifyIcon notifyIcon;

    private System.Collections.Specialized.NameValueCollection serviceNameCollection =
      new System.Collections.Specialized.NameValueCollection();
    private System.Collections.Generic.List<ServiceInfo> serviceList =
      new System.Collections.Generic.List<ServiceInfo>();
  }
}
