using System;

namespace MelviRix.Monitor
{
    /// <summary>Failures a picture panel (or a panel hosting a script) reports to its host.</summary>
    public enum PicturePanelError
    {
        None,
        DataViewNotRun,
        DataViewWindowSizeError,
        OpenBimapFileError,
        OpenDataFileError,
        DataFileNotExist,
        ScriptReadError,
        ScriptCompileError,
        ScriptInitError,
        ScriptExecuteError,
        MonitorInitError,
    }

    public delegate void PicturePanelErrorHappendHandler(object sender, PicturePanelError error);

    /// <summary>Fetches a remote file; localFilePath names the local copy.</summary>
    public delegate bool DownloadFileHandler(object sender, string virtualPath, out string localFilePath);

    /// <summary>Fetches a remote file in the background and calls postAction with the local copy.</summary>
    public delegate bool DownloadAsyncFileHandler(object sender, string virtualPath, out string localFilePath, Action<string> postAction);

    /// <summary>Sends a local file to its remote place.</summary>
    public delegate bool UploadFileHandler(object sender, string virtualPath, string localFilePath);

    /// <summary>A toolbar action of a wave panel; true when it took place.</summary>
    public delegate bool ExecuteActionHandler();

    /// <summary>Reads a data file's size and time span; false when it is no data file.</summary>
    public delegate bool LoadDataFileInfoDelegate(string filePath, out int dataNum, out double interval, out DateTime startTime, out DateTime endTime);

    /// <summary>A data file (its name in the listed folder) was chosen.</summary>
    public delegate void DataFileEventHandler(object sender, string fileName);
}
