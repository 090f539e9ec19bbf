/*
 * A panel bound to itself that holds a serial number and a license number as plain strings. It
 * also has a handler that copies the serial number to the clipboard.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace IxvoTro
{
    /// <summary>
    /// Interaction logic for LicenseInputPanel.xaml
    /// </summary>
    public partial class LicenseInputPanel : UserControl, INotifyPropertyChanged
    {
        public string SerialNo { get; set; }
        public string LicenseNo { get; set; }

        public LicenseInputPanel()
        {
            InitializeComponent();
            this.DataContext = this;
        }
        private void OnCopySerialNo(object sender, RoutedEventArgs e)
        {
            // SerialNo must be set first, because Clipboard.SetText throws on null.
            Clipboard.SetText(this.SerialNo);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
