/*
 * Row classes for the dashboard database. Dapper.Contrib uses each Table attribute to pick the
 * SQLite table that DBHelper.Insert writes to. Property names must match column names for
 * QueryList to fill them.
 */
using Dapper.Contrib.Extensions;
using System;
using System.Data.SQLite;

namespace DAQTestWebServer.Api.Dashborad
{
    [Table("clientInfo")]
    public class clientInfo
    {

        public int type { get; set; }
        public DateTime dataTime { get; set; }
        public int runValue { get; set; }
        public int unRunValue { get; set; }
        public int useValue { get; set; }
        public int unUseValue { get; set; }
        public int devUseValue { get; set; }
        public int devUnUseValue { get; set; }
        public int diskUseValue { get; set; }
        public int diskTotalValue { get; set; }
        public int licStatus { get; set; }
    }

    [Table("alarmInfo")]
    public class alarmInfo
    {
        public long msgNo { get; set; }
        public DateTime msgTime { get; set; }
        public string msgInfo { get; set; }
    }
}
