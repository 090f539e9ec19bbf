using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelviRix.Log;

namespace MelviRix.Monitor
{
    /// <summary>
    /// Data-file page of the status panel: lists a folder's data files; a double-click opens one
    /// through the host, or with the program the system gives its kind.
    /// </summary>
    public partial class DataFileListPanel : UserControl
    {
        private readonly DataFileListDataModel dataModel = new DataFileListDataModel();
        private DataFileEventHandler openDataFile;

        public DataFileListPanel()
        {
            InitializeComponent();
            dgFiles.ItemsSource = dataModel.Files;
        }

        public void SetLoadDataFileInfoFunc(LoadDataFileInfoDelegate func)
        {
            dataModel.SetLoadDataFileInfoFunc(func);
        }

        public void SetOpenDataFileFunc(DataFileEventHandler func)
        {
            openDataFile = func;
        }

        public void RefreshFolder(string dataFolder, List<string> activeFiles, bool useExtProgramOpen = false, bool allowSelectExtProgramOpen = true)
        {
            dataModel.RefreshFolder(dataFolder, activeFiles, useExtProgramOpen, allowSelectExtProgramOpen);
            cbExtProgram.IsChecked = useExtProgramOpen;
            cbExtProgram.Visibility = allowSelectExtProgramOpen ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ActiveFiles(string folder, List<string> fileNames)
        {
            dataModel.ActiveFiles(folder, fileNames);
        }

        public void UpdateData(string fileName, int dataNum)
        {
            dataModel.UpdateData(fileName, dataNum);
        }

        private void OnFileDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = dgFiles.SelectedItem as DataFileItem;
            if (item == null)
                return;
            if (cbExtProgram.IsChecked == true)
            {
                try
                {
                    Process.Start(Path.Combine(dataModel.Folder, item.FileName));
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex);
                }
            }
            else if (openDataFile != null)
            {
                openDataFile(this, item.FileName);
            }
        }
    }
}
