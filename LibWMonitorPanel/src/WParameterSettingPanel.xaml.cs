/*
 * A grid panel of name/value parameter rows. paraSource reads and writes dataGrid.ItemsSource
 * directly, so the grid holds the collection. Each ParamDataItem raises PropertyChanged for its
 * own properties, so the grid follows row edits. The panel becomes its own DataContext once
 * loaded.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MelviRix.Monitor
{
    /// <summary>
    /// WParameterSettingPanel.xaml 的交互逻辑
    /// </summary>
    public partial class WParameterSettingPanel : UserControl
    {
        public ObservableCollection<ParamDataItem> paraSource
        {
            get
            {
                // Returns null until a collection is assigned. If ItemsSource is set elsewhere to
                // something that is not an ObservableCollection<ParamDataItem>, the cast throws.
                return (ObservableCollection<ParamDataItem>)this.dataGrid.ItemsSource;
            }
            set
            {
                this.dataGrid.ItemsSource = value;
            }
        }

        public WParameterSettingPanel()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = this;
        }
    }

    /// <summary>
    /// One grid row. Each setter stores the value and then raises PropertyChanged with the
    /// property's exact name, which bindings need in order to match.
    /// </summary>
    public class ParamDataItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private String m_paramName;
        public String paramName
        {
            get
            {
                return this.m_paramName;
            }
            set
            {
                this.m_paramName = value;
                this.OnPropertyChanged("paramName");
            }
        }

        private String m_paramValue;
        public String paramValue
        {
            get
            {
                return this.m_paramValue;
            }
            set
            {
                this.m_paramValue = value;
                this.OnPropertyChanged("paramValue");
            }
        }

        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
