/*
 * Test payload whose time travels as a round-trip "O" string: TimeStr parses text into a private
 * DateTime and formats it back on read.
 */
using System;

namespace DAQTestWebServer.WebServer
{
    public class CompositeType
    {
        private DateTime timestamp;

        public bool BoolValue { get; set; }

        public string StringValue { get; set; }

        public string TimeStr
        {
            get
            {
                return this.timestamp.ToString("O");
            }
            set
            {
                this.timestamp = DateTime.Parse(value);
            }
        }
    }
}
