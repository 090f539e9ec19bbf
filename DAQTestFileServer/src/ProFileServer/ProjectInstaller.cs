/*
 * Installs the service to run as LocalSystem with automatic start, then starts it as soon as
 * installation finishes, through a ServiceController looked up by the installer's service name.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ProFileServer {
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer {
        public ProjectInstaller() {
            InitializeComponent();
        }
        
        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e) {
            ServiceController sc = new ServiceController(serviceInstaller1.ServiceName);
            sc.Start();
        }
    }
}
