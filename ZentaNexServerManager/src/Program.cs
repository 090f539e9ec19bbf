/*
 * Applies the optional Language setting to the UI thread's culture, then allows one running
 * instance through a named auto-reset event. A later launch only signals that event and exits, and
 * the first instance's window reacts by coming forward.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ZentaNexServerManager
{
  static class Program
  {
    [DllImport( "Kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto )]
    static extern UInt16 SetThreadUILanguage( UInt16 langid );

    public static EventWaitHandle ProgramStarted;
   
    /// <summary>
    /// 應用程式的主要進入點。
    /// </summary>
    [STAThread]
    static void Main()
    {
      String lang = ConfigurationManager.AppSettings["Language"];
      if ( !String.IsNullOrEmpty( lang ) )
      {
        CultureInfo culture = new CultureInfo( lang );
        Thread.CurrentThread.CurrentUICulture = culture;
        Thread.CurrentThread.CurrentCulture = culture;
        SetThreadUILanguage( (UInt16)Thread.CurrentThread.CurrentUICulture.LCID );
      }

      bool createdNew;
      // When createdNew is false, another process already owns the named event.
      ProgramStarted = new EventWaitHandle( false, EventResetMode.AutoReset,
        "ZentaNexServerManager_StartEvent", out createdNew );
      if ( !createdNew )
      {
        // Wakes the wait that MainWnd registered. Because the event is auto-reset, it clears again
        // after releasing that one waiter.
        ProgramStarted.Set();
        return;
      }

      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault( false );
      Application.Run( new MainWnd() );
    }
  }
}
