using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;

namespace MelviRix.Monitor
{
    /// <summary>One data file of the data-file page.</summary>
    public class DataFileItem : INotifyPropertyChanged
    {
        private int dataNum;
        private bool isActive;

        public string FileName { get; set; }
        public double Interval { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public int DataNum
        {
            get { return dataNum; }
            set { dataNum = value; OnPropertyChanged("DataNum"); }
        }

        /// <summary>The file is being recorded.</summary>
        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; OnPropertyChanged("IsActive"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Data of the data-file page: the data files of a folder with their size and time span, as
    /// the host's loader reads them, and which of them are being recorded.
    /// </summary>
    public class DataFileListDataModel
    {
        private LoadDataFileInfoDelegate loadDataFileInfo;

        public string Folder { get; private set; }
        public ObservableCollection<DataFileItem> Files { get; private set; } = new ObservableCollection<DataFileItem>();
        public bool UseExtProgramOpen { get; set; }
        public bool AllowSelectExtProgramOpen { get; set; } = true;

        public void SetLoadDataFileInfoFunc(LoadDataFileInfoDelegate func)
        {
            this.loadDataFileInfo = func;
        }

        /// <summary>
        /// Lists the files of the folder that the loader reads as data files, by name; the named
        /// active files are marked as being recorded.
        /// </summary>
        public void RefreshFolder(string dataFolder, List<string> activeFiles, bool useExtProgramOpen, bool allowSelectExtProgramOpen)
        {
            this.Folder = dataFolder;
            this.UseExtProgramOpen = useExtProgramOpen;
            this.AllowSelectExtProgramOpen = allowSelectExtProgramOpen;
            Files.Clear();
            if (loadDataFileInfo == null || string.IsNullOrEmpty(dataFolder) || !Directory.Exists(dataFolder))
                return;
            var paths = new List<string>(Directory.GetFiles(dataFolder));
            paths.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                int dataNum;
                double interval;
                DateTime startTime, endTime;
                if (!loadDataFileInfo(path, out dataNum, out interval, out startTime, out endTime))
                    continue;
                string name = Path.GetFileName(path);
                Files.Add(new DataFileItem()
                {
                    FileName = name,
                    DataNum = dataNum,
                    Interval = interval,
                    StartTime = startTime,
                    EndTime = endTime,
                    IsActive = activeFiles != null && activeFiles.Contains(name),
                });
            }
        }

        /// <summary>Marks the named files of the listed folder as being recorded, the others not.</summary>
        public void ActiveFiles(string folder, List<string> fileNames)
        {
            if (!string.Equals(folder, Folder, StringComparison.OrdinalIgnoreCase))
                return;
            foreach (DataFileItem item in Files)
                item.IsActive = fileNames != null && fileNames.Contains(item.FileName);
        }

        /// <summary>Sets the data count of a listed file.</summary>
        public void UpdateData(string fileName, int dataNum)
        {
            foreach (DataFileItem item in Files)
            {
                if (item.FileName == fileName)
                    item.DataNum = dataNum;
            }
        }
    }
}
