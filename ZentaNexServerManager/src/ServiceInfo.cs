/*
 * Holds one configured service's key, display text and coarse state as a grid row. The grid reads
 * Name, DisplayName and StateString. UpdateServiceStates changes the state through UpdateState,
 * using ConvertToState to map controller statuses.
 */
using System;
using System.Resources;
using System.ServiceProcess;

namespace ZentaNexServerManager
{
  public enum ServiceState
  {
    None,
    NotInstall,
    Stopped,
    Running
  }

  public class ServiceInfo
  {
    public string Name { get; private set; }
    public string DisplayName { get; private set; }
    /// <summary>
    /// Computed on every read, so a grid refresh shows the state set by UpdateState without
    /// rebinding.
    /// </summary>
    public string StateString { get { return GetStateString(); } }

    public ServiceInfo( String name, String displayName, ServiceState state )
    {
      Name = name;
      DisplayName = displayName;

      this.state = state;
    }

    public void UpdateState( ServiceState state )
    {
      this.state = state;
    }

    public ServiceState GetState()
    {
      return this.state;
    }

    public String GetStateString()
    {
      String result = "";
      ResourceManager rm = new ResourceManager( "ZentaNexServerManager.Resource",
        typeof( Resource ).Assembly );
      switch ( state )
      {
        case ServiceState.NotInstall:
          result = rm.GetString( "IDS_ServiceNotInstall" );
          break;
        case ServiceState.Stopped:
          result = rm.GetString( "IDS_ServiceStopped" );
          break;
        case ServiceState.Running:
          result = rm.GetString( "IDS_ServiceRunning" );
          break;
        // None has no resource string and shows as empty text.
        default:
          result = "";
          break;
      }
      return result;
    }

    public static ServiceState ConvertToState( ServiceControllerStatus status )
    {
      ServiceState result = ServiceState.None;

      // Every status other than Running maps to Stopped. For example, StartPending or Paused is
      // shown as Stopped, and None is never returned from here.
      if ( status == ServiceControllerStatus.Running )
      {
        result = ServiceState.Running;
      }
      else
      {
        result = ServiceState.Stopped;
      }

      return result;
    }

    private ServiceState state;
  }
}
