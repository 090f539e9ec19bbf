/*
 * Shows a window listing the Windows services named as keys in the app settings, and starts or
 * stops the selected one. The constructor reads those settings and waits on
 * Program.ProgramStarted, so a second launch brings this window forward. Load fills serviceList
 * and binds it to the grid. Selecting a row fetches a fresh ServiceController into activeService,
 * which the Start, Stop and button-state code then share. Refresh re-reads statuses into the
 * existing ServiceInfo objects and redraws the grid. Minimizing hides the form behind the tray
 * icon, and double-clicking the icon restores it.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using MelviRix.Log;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using EventLogEntryType = MelviRix.Log.EventLogEntryType;

namespace ZentaNexServerManager
{
  public partial class MainWnd : Form
  {
    public MainWnd()
    {
      // Controls must exist before anything below touches them. The logger is set up next because
      // the constructor writes to it two lines later.
      InitializeComponent();
      InitializeLogSystem();
      // Replaces the empty collection from the field initializer, so LoadServices and
      // UpdateServiceStates read the live app settings.
      serviceNameCollection = ConfigurationManager.AppSettings;
      LogWriter.Instance.WriteToLog( EventLogEntryType.Information, "Start ZentaNexServerManager." );
      // Program.Main creates this event before constructing the form. A timeout of -1 waits
      // without limit, and false keeps the registration active, so OnProgramStarted runs again on
      // every later launch.
      ThreadPool.RegisterWaitForSingleObject( Program.ProgramStarted, OnProgramStarted, null, -1, false );

      string title = ConfigurationManager.AppSettings["AppTitle"];
      if ( title != null )
      {
        Text = title;
      }
    }

    private void MainWnd_Load( object sender, EventArgs e )
    {
      LoadServices();
    }

    private void MainWnd_FormClosed( object sender, FormClosedEventArgs e )
    {
      LogWriter.Instance.WriteToLog( EventLogEntryType.Information, "Stop ZentaNexServerManager." );
      FinalizeLogSystem();
    }

    private void dgServices_SelectionChanged( object sender, EventArgs e )
    {
      // SelectionChanged can fire with no row selected. In that case activeService and the buttons
      // are left as they were.
      if ( dgServices.SelectedRows.Count > 0 )
      {
        // Column 0 is read as the service key, which SelectService matches against ServiceName.
        string serviceName = dgServices.SelectedRows[0].Cells[0].Value.ToString();
        SelectService( serviceName );
        UpdateButtonStatus();
      }
    }

    private void notifyIcon_MouseDoubleClick( object sender, MouseEventArgs e )
    {
      ActiveMainWindow();
    }

    private void MainWnd_Resize( object sender, EventArgs e )
    {
      // Routes the title-bar minimize through the same hide-to-tray path as btnMin.
      if ( WindowState == FormWindowState.Minimized )
      {
        btnMin_Click( this, e );
      }
    }

    private void btnMin_Click( object sender, EventArgs e )
    {
      notifyIcon.Visible = true;
      // The balloon text and title come from the form resources applied to notifyIcon.
      notifyIcon.ShowBalloonTip( 500 );
      Hide();
    }

    private void btnClose_Click( object sender, EventArgs e )
    {
      Close();
    }

    private void btnStart_Click( object sender, EventArgs e )
    {
      // Start is only attempted from Stopped; in any other state the click does nothing.
      if ( ( activeService != null ) && ( activeService.Status == ServiceControllerStatus.Stopped ) )
      {
        try
        {
          activeService.Start();
          UpdateButtonStatus();

          // Blocks the UI thread for up to 30 seconds. A timeout throws, which lands in the catch
          // and shows the failure message even though the start request was already sent.
          activeService.WaitForStatus( ServiceControllerStatus.Running, new TimeSpan( 0, 0, 30 ) );
          UpdateButtonStatus();

          UpdateServiceStates();
        }
        catch ( Exception exp )
        {
          MessageBox.Show( this, GetString( "IDS_FailToStart" ), GetString( "IDS_Error" ), MessageBoxButtons.OK );
          LogWriter.Instance.WriteToLog( exp );
        }
      }
    }

    private void btnStop_Click( object sender, EventArgs e )
    {
      // Mirrors btnStart_Click: only a Running service is stopped, with the same 30-second wait
      // and error path.
      if ( ( activeService != null ) && ( activeService.Status == ServiceControllerStatus.Running ) )
      {
        try
        {
          activeService.Stop();
          UpdateButtonStatus();

          activeService.WaitForStatus( ServiceControllerStatus.Stopped, new TimeSpan( 0, 0, 30 ) );
          UpdateButtonStatus();

          UpdateServiceStates();
        }
        catch ( Exception exp )
        {
          MessageBox.Show( this, GetString( "IDS_FailToStop" ), GetString( "IDS_Error" ), MessageBoxButtons.OK );
          LogWriter.Instance.WriteToLog( exp );
        }
      }
    }

    private void btnRefresh_Click( object sender, EventArgs e )
    {
      UpdateServiceStates();
      // Re-runs the selection handler so that activeService is fetched again and the buttons match
      // the refreshed status.
      dgServices_SelectionChanged( this, e );
    }

    private void OnProgramStarted( object state, Boolean timeout )
    {
      // Called on a thread-pool thread, so the window work is passed to the UI thread.
      BeginInvoke( new MethodInvoker( ActiveMainWindow ) );
    }

    private void ActiveMainWindow()
    {
      Show();
      WindowState = FormWindowState.Normal;
      ShowWindowAsync( Handle, 1 );
      SetForegroundWindow( Handle );
    }

    private void LoadServices()
    {
      try
      {
        ServiceController[] serviceControllers = ServiceController.GetServices();
        if ( serviceNameCollection.Count > 0 )
        {
          String[] keys = serviceNameCollection.AllKeys;
          foreach ( String key in keys )
          {
            // These two keys configure the application itself. Every other key is taken as a
            // service name, and its value as the text shown beside it.
            if ( ( key == "AppTitle" ) || ( key == "Language" ) )
            {
              continue;
            }

            ServiceController sc = serviceControllers.Where( s => s.ServiceName == key ).FirstOrDefault();
            String value = serviceNameCollection[key];
            if ( sc != null )
            {
              serviceList.Add( new ServiceInfo( sc.ServiceName, value, ServiceInfo.ConvertToState( sc.Status ) ) );
            }
            else
            {
              // A key with no matching installed service still gets a row, marked NotInstall, so
              // each configured key appears in the list.
              serviceList.Add( new ServiceInfo( key, value, ServiceState.NotInstall ) );
            }
            LogWriter.Instance.WriteToLog( EventLogEntryType.Information,
              String.Format( "Load service: {0}, name: {1}", key, value ) );
          }
        }

        // Binding generates the columns from ServiceInfo's public properties, so the column
        // indexes below depend on that property layout.
        dgServices.DataSource = serviceList;
        // Set header columns.
        dgServices.Columns[0].HeaderText = GetString( "IDS_Name" );
        dgServices.Columns[0].Width = 120;
        dgServices.Columns[1].HeaderText = GetString( "IDS_Description" );
        dgServices.Columns[1].Width = 250;
        dgServices.Columns[2].HeaderText = GetString( "IDS_State" );
        dgServices.Columns[2].Width = 100;

        dgServices.Refresh();
      }
      catch ( Exception exp )
      {
        // A failure before binding leaves the grid empty; the error is only logged.
        LogWriter.Instance.WriteToLog( exp );
      }
    }

    private void SelectService( String serviceName )
    {
      try
      {
        ServiceController[] serviceControllers = ServiceController.GetServices();
        // Yields null when the service is not installed, and UpdateButtonStatus then disables both
        // buttons.
        activeService = serviceControllers.Where( s => s.ServiceName == serviceName ).FirstOrDefault();
      }
      catch ( Exception exp )
      {
        LogWriter.Instance.WriteToLog( exp );
      }
    }

    private void UpdateButtonStatus()
    {
      if ( activeService != null )
      {
        // Start is enabled only from Stopped and Stop only from Running. Pending or paused states
        // and a missing service disable both.
        if ( activeService.Status == ServiceControllerStatus.Running )
        {
          btnStart.Enabled = false;
          btnStop.Enabled = true;
        }
        else if ( activeService.Status == ServiceControllerStatus.Stopped )
        {
          btnStart.Enabled = true;
          btnStop.Enabled = false;
        }
        else
        {
          btnStart.Enabled = false;
          btnStop.Enabled = false;
        }
      }
      else
      {
        btnStart.Enabled = false;
        btnStop.Enabled = false;
      }
    }

    private void UpdateServiceStates()
    {
      try
      {
        ServiceController[] serviceControllers = ServiceController.GetServices();
        if ( serviceNameCollection.Count > 0 )
        {
          String[] keys = serviceNameCollection.AllKeys;
          foreach ( String key in keys )
          {
            if ( ( key == "AppTitle" ) || ( key == "Language" ) )
            {
              continue;
            }

            ServiceController sc = serviceControllers.Where( s => s.ServiceName == key ).FirstOrDefault();
            // Only rows whose service is still found are updated. A service removed since loading
            // keeps its last state, and one installed since loading stays NotInstall.
            ServiceInfo info = serviceList.Where( s => s.Name == key ).FirstOrDefault();
            if ( ( sc != null ) && ( info != null ) )
            {
              info.UpdateState( ServiceInfo.ConvertToState( sc.Status ) );
            }
          }
        }

        dgServices.Refresh();
      }
      catch ( Exception exp )
      {
        LogWriter.Instance.WriteToLog( exp );
      }
    }

    private String GetString( String id )
    {
      // Looks up the string for the current UI culture, which Program.Main may have set from the
      // Language setting. An unknown id returns null.
      ResourceManager rm = new ResourceManager( "ZentaNexServerManager.Resource",
        typeof( Resource ).Assembly );
      return rm.GetString( id );
    }

    private void InitializeLogSystem()
    {
      LogWriter.SetSoftwareName( "DAQTestServerManager" );
      // Log files go into a log folder next to the running executable.
      LogWriter.SetPath( Path.GetDirectoryName(
        Process.GetCurrentProcess().MainModule.FileName ) + "\\log\\", "Log.txt" );
      LogWriter.LogAppendedEvent += new LogAppendedHandler(
        delegate( Log log )
        {
        } );
    }

    private void FinalizeLogSystem()
    {
      LogWriter.Instance.FinalizeLog();
    }

    [DllImport( "User32.dll" )]
    private static extern bool ShowWindowAsync( IntPtr hWnd, int cmdShow );
    [DllImport( "User32.dll" )]
    private static extern bool SetForegroundWindow( IntPtr hWnd );
  }
}
