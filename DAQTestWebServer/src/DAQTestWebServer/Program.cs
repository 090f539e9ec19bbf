/*
 * Starts the program as a Windows service. It reads the port from the WSPortNo setting (default
 * 6003), forces the en-US culture, logs unhandled exceptions and schedules the dashboard refresh
 * job. It then hands control to ServiceBase.Run, which blocks while the service runs.
 * ProjectInstaller registers the service as DAQTestWebServer under LocalSystem with automatic
 * start.
 */
using DAQTestWebServer.Api.Dashborad;
using Helper;
using MelviRix.Packet;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Globalization;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace DAQTestWebServer
{
    static class Program
    {
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        static extern ushort SetThreadUILanguage(ushort _languageId);

        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        static void Main(string[] args)
        {
            ushort port = 6003;
            // A missing, non-numeric or out-of-range value (e.g. 70000) fails TryParse, so the
            // default 6003 stays.
            if (ushort.TryParse(ConfigurationManager.AppSettings["WSPortNo"], out ushort _port))
            {
                port = _port;
            }

            InitLanguage();
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            // 設定要執行的服務
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new WSServer(port)
            };
            // Cron fields are seconds, minutes, hours, day, month and weekday, so the job fires at
            // second 0 of every fifth minute, twelve times an hour. The call is not awaited;
            // scheduling continues in the background while the service starts.
            QuartzHelper.ExecuteByCron<GetHourDataJob>("0 0,5,10,15,20,25,30,35,40,45,50,55 * * * ? ");
            
            ServiceBase.Run(ServicesToRun);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {

            Exception exError = e.ExceptionObject as Exception;

            string msgError = "UnhandledException: " + exError.Message + Environment.NewLine + exError.StackTrace;


            MelviRix.Log.LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Error, msgError);
      
    
        }

        static void InitLanguage()
        {
            var cultureInfo = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
            Thread.CurrentThread.CurrentCulture = cultureInfo;

            // Applies the same culture to the Win32 UI language of this thread, so native messages
            // follow en-US too.
            SetThreadUILanguage((ushort)Thread.CurrentThread.CurrentUICulture.LCID);
        }
    }

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Disposes the container only when called through Dispose, not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// <para>設置銜接函式</para>
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            /*
             *帳戶屬性參數設定：
            *
            *Acount  
            *服務帳戶類型
            *LocalService     特權很小的本機Service,以匿名方式連線到網路.(在此電腦上顯示為NT AUTHORITY\LocalService)
            *NetworkService   特權比LocalSystem 小,以電腦認證方式連線到網路.(在此電腦上顯示為NT AUTHORITY\NetworkService)
            *LocalSystem    特權很大的本機 Service.(在此電腦上顯示為System)
            *User         使用者認證.使用者認證屬性
            *
            */
            //以LocalSystem這種特權很大的本機Service
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            //設置服務啟動方式
            this.serviceInstaller1.ServiceName = "DAQTestWebServer";/*設置服務名稱*/
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;/*指設置你的服務為自動啟動方式,*/

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1, this.serviceInstaller1});
        }
    }
}
