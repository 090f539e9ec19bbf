/*
 * Writes text lines to a numbered series of files and moves to the next file after a fixed number
 * of lines. Open turns a base path into a pattern with an index before the extension and opens
 * file 0001. Write rolls the file when the count is reached, then writes the line and flushes it
 * to disk. I/O errors are logged instead of thrown, and a failed open leaves the writer null, so
 * lines are dropped until the next roll.
 */
using MelviRix.Log;

using System;
using System.IO;

namespace ZLG
{
    public class RawDataWriter
    {
        private FileStream fileStream;
        private StreamWriter fileWriter;
        private long _linePerFile;
        private string _filePathFormat;
        private int _fileIndex;
        private long _writtenLineNum;
        public RawDataWriter(long linePerFile)
        {
            fileStream = null;
            fileWriter = null;
            // At least 10000 lines per file: 5000 becomes 10000, while 20000 stays 20000.
            _linePerFile = (linePerFile < 10000) ? 10000 : linePerFile;
            LogWriter.Instance.WriteToLog(MelviRix.Log.EventLogEntryType.Information, string.Format("RawDataWriter Line number per file: {0}.", _linePerFile));
        }

        public void Open(string path)
        {
            int pos = path.LastIndexOf('.');
            if (pos >= 0)
            {
                // For example, "log.txt" becomes "log_{0}.txt", and the first file is
                // "log_0001.txt".
                _filePathFormat = path.Substring(0, pos) + "_{0}" + path.Substring(pos, path.Length - pos);
            }
            else
            {
                _filePathFormat = path + "_{0}";
            }
            _fileIndex = 1;
            _writtenLineNum = 0;
            string filePath = MakeFilePathName(_fileIndex);
            OpenFile(filePath);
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
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("RawDataWriter::Close file failed. Exception:{0}", ex));
            }
        }

        public void Write(string data)
        {
            try
            {
                if (_writtenLineNum >= _linePerFile)
                {
                    RollFile();
                }

                if (fileWriter != null && fileStream != null)
                {
                    fileWriter.WriteLine(data);
                    fileWriter.Flush();
                    // Flush(true) pushes every line through to the disk.
                    fileStream.Flush(true);
                }
                // Counted even when no file is open, so a failed open is retried at the next roll.
                _writtenLineNum++;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("RawDataWriter::Close file failed. Exception:{0}", ex));
            }
        }

        private void RollFile()
        {
            Close();
            _fileIndex++;
            string filePath = MakeFilePathName(_fileIndex);
            OpenFile(filePath);
            _writtenLineNum = 0;
        }

        private string MakeFilePathName(int fileIndex)
        {
            // D4 pads the index, so 7 becomes "0007".
            return string.Format(_filePathFormat, fileIndex.ToString("D4"));
        }


        private void OpenFile(string fileName)
        {
            try
            {
                // Any existing file with the same name is deleted before opening.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
                fileStream = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.Write);
                fileWriter = new StreamWriter(fileStream);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("RawDataWriter::Open {0} file failed. Exception:{1}", fileName, ex));
                fileWriter = null;
                fileStream = null;
            }
        }
    }
}
