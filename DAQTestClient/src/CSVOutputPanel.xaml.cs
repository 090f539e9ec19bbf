/*
 * Holds the CSV export options for a panel that binds to itself. The all-data and cursor-data
 * choices share one flag, so they are always opposite, and skip and step counts are clamped when
 * set.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace IxvoTro
{
    /// <summary>
    /// Interaction logic for CSVOutputPanel.xaml
    /// </summary>
    public partial class CSVOutputPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// One flag backs both range properties. True means the cursor range and false means all
        /// data.
        /// </summary>
        bool isCursorData = false;
        public bool AllDataRange 
        {
            get { return ! isCursorData; }
            set {
                isCursorData = !value;
                // Both names are raised by each setter so that both bound controls refresh when
                // either one changes.
                NotifyPropertyChanged("CursorDataRange");
                NotifyPropertyChanged("AllDataRange");
            }
        }
        public bool CursorDataRange
        {
            get { return isCursorData; }
            set
            {
                isCursorData = value;
                NotifyPropertyChanged("CursorDataRange");
                NotifyPropertyChanged("AllDataRange");
            }
        }

        int skipDataNum = 0;
        public int SkipDataNum
        {
            get { return skipDataNum; }
            set
            {
                // Negative values are stored as 0, so setting -3 gives 0.
                if (value < 0)
                    skipDataNum = 0;
                else
                    skipDataNum = value;
                NotifyPropertyChanged("SkipDataNum");
            }
        }

        int stepDataNum = 1;
        public int StepDataNum
        {
            get { return stepDataNum; }
            set
            {
                // Values below 1 are stored as 1, so setting 0 gives a step of 1.
                if (value < 1)
                    stepDataNum = 1;
                else
                    stepDataNum = value;
                NotifyPropertyChanged("StepDataNum");
            }
        }


        public CSVOutputPanel()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against these properties.
            this.DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
