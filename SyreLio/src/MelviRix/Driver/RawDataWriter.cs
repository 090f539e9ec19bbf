/*
 * Writes text lines to a series of numbered files and starts a new file once the current one holds
 * the configured number of lines. Open turns the given path into a numbering pattern and opens
 * file 1. Write counts lines and rolls to the next file when the count reaches the cap. Close
 * releases the current handles. Each line is flushed to disk as it is written, and I/O errors are
 * logged rather than thrown to the caller.
 */
using System;
using System.Linq;

namespace MelviRix.Driver
{
    internal class RawDataWriter
    {
        private System.IO.FileStream fileStream;
        private System.IO.StreamWriter fileWriter;

        private long _linePerFile;
        private string _filePathFormat;

        private int _fileIndex;
        private long _writtenLineNum;

        /// <summary>
        /// The cap is raised to at least 10000: a request of 5000 becomes 10000, while 50000 stays
        /// 50000.
        /// </summary>
        public RawDataWriter(long linePerFile)
        {
            fileStream = null;
            fileWriter = null;

            //最低一万
            this._linePerFile = Math.Max(linePerFile, 10000);

            Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.INFORMATION,
                string.Format("RawDataWriter Line number per file: {0}.", this._linePerFile));
        }

        /// <summary>
        /// Example: "D:\log\dev.txt" gives the pattern "D:\log\dev_{0}.txt", so the first file is
        /// "dev_0001.txt". A path with no dot gets the suffix added at its end.
        /// </summary>
        public void Open(string path)
        {
            // 分割的文件路径
            int dotIndex = path.LastIndexOf('.');
            if (dotIndex >= 0)
            {
                this._filePathFormat = path.Substring(0, dotIndex) + "_{0}" + path.Substring(dotIndex, path.Length - dotIndex);
            }
            else
            {
                this._filePathFormat = path + "_{0}";
            }

            // 设置文件编号
            this._fileIndex = 1;

            // 文件记录行数
            this._writtenLineNum = 0;

            string fileName = MakeFilePathName(this._fileIndex);
            OpenFile(fileName);
        }

        public void Close()
        {
            try
            {
                if (fileWriter != null)
                {
                    fileWriter.Close();
                }

                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
            catch (Exception ex)
            {
                Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.ERROR,
                    string.Format("RawDataWriter::Close file failed. Exception:{0}", ex));
            }
        }

        public void Write(string data)
        {
            try
            {
                // The roll happens before writing, so with a cap of 10000 the 10001st line is the
                // first line of file _0002.
                if (this._writtenLineNum >= this._linePerFile)
                {
                    this.RollFile();
                }

                if (fileWriter != null && fileStream != null)
                {
                    fileWriter.WriteLine(data);
                    // Both the writer and the underlying stream are flushed, the stream with
                    // flushToDisk true, so each line is on disk before Write returns.
                    fileWriter.Flush();
                    fileStream.Flush(true);
                }
                this._writtenLineNum += 1;
            }
            catch (Exception ex)
            {
                Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.ERROR,
                    string.Format("RawDataWriter::Close file failed. Exception:{0}", ex));
            }
        }

        private void RollFile()
        {
            // Close runs first so the old file's handles are released before the next numbered
            // name is opened.
            this.Close();

            this._fileIndex++;

            string fileName = this.MakeFilePathName(this._fileIndex);
            this.OpenFile(fileName);
            this._writtenLineNum = 0;
        }

        private string MakeFilePathName(int fileIndex)
        {
            // D4 pads the index to four digits: 7 becomes "0007". Indices above 9999 simply print
            // wider.
            return string.Format(this._filePathFormat, fileIndex.ToString("D4"));
        }

        private void OpenFile(string fileName)
        {
            try
            {
                // An existing file of the same name is deleted first, so reopening the same path
                // starts an empty file instead of writing over old content.
                if (System.IO.File.Exists(fileName))
                {
                    System.IO.File.Delete(fileName);
                }
                // On failure Write skips lines until the next roll.
                fileStream = System.IO.File.Open(fileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
                fileWriter = new System.IO.StreamWriter(fileStream);
            }
            catch (Exception ex)
            {
                Log.LogWriter.Instance.WriteToLog(Log.EventLogEntryType.ERROR,
                    string.Format("RawDataWriter::Open {0} file failed. Exception:{1}", fileName, ex));
                fileWriter = null;
                fileStream = null;
            }
        }
    }
}
