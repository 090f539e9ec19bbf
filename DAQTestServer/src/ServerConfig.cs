using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using MelviRix.Test.Base;

namespace MelviRix.TestServer
{
    /// <summary>
    /// The server's own settings that clients read and change besides the database: the data
    /// folder (SystemSetting.DataFolder) and the backup setting. The program keeps them in its
    /// config file's appSettings (DataFolder, BackupFolder, AutoBackup, BackupStartTime,
    /// BackupInterval); without a file they live only in memory.
    /// </summary>
    public partial class ServerConfig
    {
        /// <summary>
        /// Null for a config made by the public constructor; Write and Save then do nothing. Read
        /// must never be given a null file.
        /// </summary>
        private readonly Configuration file;
        /// <summary>
        /// Serialises the setters and the first mail read, so the held values and the file change
        /// together.
        /// </summary>
        private readonly object sync = new object();

        public string DataFolder { get; private set; }
        public BackupSetting Backup { get; private set; }

        public ServerConfig(string dataFolder)
            : this(dataFolder, new BackupSetting(), null)
        {
        }

        private ServerConfig(string dataFolder, BackupSetting backup, Configuration file)
        {
            DataFolder = dataFolder;
            Backup = backup;
            this.file = file;
        }

        /// <summary>Reads the settings from file; a relative DataFolder is taken from baseFolder.</summary>
        public static ServerConfig Load(Configuration file, string baseFolder)
        {
            string dataFolder = Read(file, "DataFolder");
            // Path.Combine keeps a rooted DataFolder as it is, while a relative one goes under
            // baseFolder. For example "Run" gives baseFolder/Run, and a missing or empty value
            // gives baseFolder/Data.
            dataFolder = Path.Combine(baseFolder, string.IsNullOrEmpty(dataFolder) ? "Data" : dataFolder);

            BackupSetting backup = new BackupSetting();
            // A missing key keeps BackupSetting's default. The "" that SetBackup writes for a null
            // folder reads back as "", not null.
            backup.BackupFolder = Read(file, "BackupFolder") ?? backup.BackupFolder;
            bool autoBackup;
            // A missing or unparsable value keeps the default, so one bad entry does not stop the
            // load.
            if (bool.TryParse(Read(file, "AutoBackup"), out autoBackup))
            {
                backup.AutoBackup = autoBackup;
            }
            DateTime startTime;
            // RoundtripKind reads back the "o" text SetBackup writes, Kind included. The ""
            // written for DateTime.MinValue fails to parse, so StartTime keeps its default.
            if (DateTime.TryParse(Read(file, "BackupStartTime"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out startTime))
            {
                backup.StartTime = startTime;
            }
            short interval;
            // A value outside the short range, such as 40000, fails to parse and keeps the
            // default.
            if (short.TryParse(Read(file, "BackupInterval"), out interval))
            {
                backup.Interval = interval;
            }
            return new ServerConfig(dataFolder, backup, file);
        }

        /// <summary>
        /// The path is stored as given; only Load resolves a relative one against baseFolder.
        /// </summary>
        public void SetDataFolder(string dataFolder)
        {
            lock (sync)
            {
                DataFolder = dataFolder;
                Write("DataFolder", dataFolder);
                Save();
            }
        }

        public void SetBackup(BackupSetting backup)
        {
            lock (sync)
            {
                // The clone keeps later changes to the caller's object out of Backup; the file is
                // written from the argument, which holds the same values.
                Backup = backup.Clone();
                Write("BackupFolder", backup.BackupFolder ?? "");
                Write("AutoBackup", backup.AutoBackup.ToString());
                // MinValue means no start time and is stored as "", which Load skips.
                Write("BackupStartTime", backup.StartTime == DateTime.MinValue ? "" : backup.StartTime.ToString("o", CultureInfo.InvariantCulture));
                Write("BackupInterval", backup.Interval.ToString(CultureInfo.InvariantCulture));
                Save();
            }
        }

        private static string Read(Configuration file, string key)
        {
            KeyValueConfigurationElement element = file.AppSettings.Settings[key];
            return element != null ? element.Value : null;
        }

        private void Write(string key, string value)
        {
            if (file == null)
            {
                return;
            }
            if (file.AppSettings.Settings[key] == null)
            {
                file.AppSettings.Settings.Add(key, value);
            }
            else
            {
                file.AppSettings.Settings[key].Value = value;
            }
        }

        private void Save()
        {
            if (file != null)
            {
                // Modified writes only what changed.
                file.Save(ConfigurationSaveMode.Modified);
            }
        }
    }
}
