/*
 * Holds the criteria for reading one Windows event log. The machine and log name are required and
 * fixed, while source, time range, level and read order stay optional and settable.
 */
using System;

namespace IxlaNo.Logging
{
    public class EventLogFilter
    {
        public EventLogFilter(string machine, string log)
        {
            // Null or empty values are rejected; the machine name is not resolved here.
            if (string.IsNullOrEmpty(machine))
            {
                throw new ArgumentException(string.Format("Invalid value: {0}", machine), "machine");
            }

            if (string.IsNullOrEmpty(log))
            {
                throw new ArgumentException(string.Format("Invalid value: {0}", log), "log");
            }

            Machine = machine;
            LogName = log;
            // Reading defaults to the newest entries first.
            NewestFirst = true;
        }

        public string Machine { get; }

        public string LogName { get; }

        public string Source { get; set; }

        public bool NewestFirst { get; set; }

        public DateTime? From { get; set; }

        public DateTime? To { get; set; }

        public EventLogLevel? Level { get; set; }
    }
}
