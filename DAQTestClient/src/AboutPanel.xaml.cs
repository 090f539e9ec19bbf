using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows.Controls;

namespace IxvoTro
{
    /// <summary>
    /// Interaction logic for AboutPanel.xaml
    /// </summary>
    public partial class AboutPanel : UserControl
    {
        public string EndUserName { get; set; }
        public int ClientNum { get; set; }
        public int RunningTestNum { get; set; }
        public int OnlineUserNum { get; set; }
        public int TestNum { get; set; } = 1;
        public string StrVersion
        {
            get
            {
                return GetVersionString();
            }
        }

        public string StrBuild
        {
            get
            {
                return GetBuildString();
            }
        }

        public bool Standalone { get; private set; }

        /// <summary>
        /// Visible only when a user name is set and the panel is not standalone. The constructor
        /// assigns an empty name, so the client info starts collapsed.
        /// </summary>
        public System.Windows.Visibility ClientInfoVisibility
        {
            get
            {
                if (!string.IsNullOrEmpty(this.EndUserName) && !this.Standalone)
                {
                    return System.Windows.Visibility.Visible;
                }

                return System.Windows.Visibility.Collapsed;
            }
        }

        public bool IsDemoMode { get; set; }

        /// <summary>
        /// Collapsed unless IsDemoMode is true. The constructor sets IsDemoMode to false, so the
        /// demo mark starts hidden.
        /// </summary>
        public System.Windows.Visibility DemoMarkVisiblity
        {
            get
            {
                if (!this.IsDemoMode)
                {
                    return System.Windows.Visibility.Collapsed;
                }

                return System.Windows.Visibility.Visible;
            }
        }

        public AboutPanel()
        {
            this.InitializeComponent();

            var companyName = ConfigurationManager.AppSettings["OEMName"];
            if (!string.IsNullOrEmpty(companyName))
            {
                this.title.Content = companyName + Resource.IDS_ManageSoft;
                this.companyName.Visibility = System.Windows.Visibility.Collapsed;
                this.rdCopyright.Height = new System.Windows.GridLength(0);
            }
            this.EndUserName = "";
            this.ClientNum = 1;
            this.IsDemoMode = false;
            // Binding to itself is what lets the plain auto-properties above feed the XAML. They
            // raise no change notification, so bindings see the values present when they are first
            // evaluated.
            this.DataContext = this;
        }

        private string GetVersionString()
        {
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string s= String.Format("R{0}.{1:00}.{2:00}", v.Major, v.Minor, v.Revision);
            return s;
        }
        private string GetBuildString()
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string s = "";
            // A Build of 0 gives an empty string. A Build of 7 gives "RC07".
            if (v.Build > 0)
            {
                s = String.Format("RC{0:00}", v.Build);
            }
            return s;
        }


    }
}
