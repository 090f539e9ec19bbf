/*
 * JSON shapes returned by the dashboard and report endpoints. DashboradData bundles project names,
 * device counts, client and curve charts, and server pies and warnings, while ReportData holds two
 * line-only series. Chart containers create their lists in their constructors, so a freshly built
 * object serializes them as empty arrays rather than null. Pie and LinePoint each pair a label
 * with an integer value.
 */
using Dapper.Contrib.Extensions;
using MelviRix.Packet;
using System.Collections.Generic;

namespace DAQTestWebServer.Api.Dashborad
{
    public class DashboradData
    {
        public List<ProjectInfo> project { get; set; }
        public int total { get; set; }
        /// <summary>
        /// Kept as a string, so its date format is whatever the code filling it writes.
        /// </summary>
        public string updatedt { get; set; }
        public Device device { get; set; }
        public Client client { get; set; }
        public Curve curve { get; set; }
        public Server server { get; set; }

        public string LastError { get; set; }

    }
    public class ProjectInfo
    {
        public string name { get; set; }
    }

    public class Device
    {
        public int status { get; set; }
        public int amount { get; set; }
        public int used { get; set; }

    }

    public class Client
    {

        public Client()
        {
            pie = new List<Pie>();
            line = new List<Line>();
        }
        public List<Pie> pie { get; set; }
        public List<Line> line { get; set; }
    }

    public class DayLine
    {

        public DayLine()
        {
            line = new List<Line>();
        }
        public List<Line> line { get; set; }
    }

    public class Curve
    {
        public Curve()
        {
            pie = new List<Pie>();
            line = new List<Line>();
        }
        public List<Pie> pie { get; set; }
        public List<Line> line { get; set; }
    }

    public class Server
    {
        public Server()
        {
            pie = new List<Pie>();
            warning = new List<Warning>();
        }
        public List<Pie> pie { get; set; }
        public List<Warning> warning { get; set; }
    }

    public class Warning
    {
        public string time { get; set; }
        public string msg { get; set; }
    }

    public class Pie
    {
        public string label { get; set; }
        public int value { get; set; }
    }

    /// <summary>
    /// A named series whose points are label/value pairs; points starts empty and is filled by Add.
    /// </summary>
    public class Line
    {
        public Line()
        {
            points = new List<LinePoint>();
        }
        public string label { get; set; }
        public List<LinePoint> points { get; set; }
    }
    public class LinePoint
    {
        public string label { get; set; }
        public int value { get; set; }
    }


    /// <summary>
    /// Both series reuse DayLine, so client and curve reports share the same line-only shape, with
    /// no pies.
    /// </summary>
    public class ReportData
    {
        public ReportData()
        {
            client = new DayLine();
            curve = new DayLine();
        }
        public DayLine client { get; set; }
        public DayLine curve { get; set; }
    }
}
