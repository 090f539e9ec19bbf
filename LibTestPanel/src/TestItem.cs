/*
 * Wraps a test's name and checked state for list binding; each setter stores the value and then
 * raises PropertyChanged with the property's name so bound controls refresh.
 */
using MelviRix.Message;
using MelviRix.Test.Base;
using MelviRix.TestServer;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Resources;

namespace MelviRix.Test.Panel
{
    public class TestItem : INotifyPropertyChanged
    {
        private bool isChecked;
        private string testName;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Notifies on every assignment, even when the new value equals the old one.
                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public string TestName
        {
            get { return testName; }
            set
            {
                testName = value;
                OnPropertyChanged("TestName");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // With no handler attached nothing is listening, so raising the event is skipped.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
