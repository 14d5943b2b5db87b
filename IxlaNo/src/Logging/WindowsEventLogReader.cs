/*
 * Reads Windows event log records, locally or from a remote machine, as EventLogEntry objects one
 * page at a time. GetEntries checks the paging arguments, turns the filter into an XPath query
 * through BuildQuery, opens a session and reader, skips to the start offset and converts up to
 * maxResults records with Convert. When filtering by deployment key is on, only events whose
 * binary data equals the hex form of the AppDomain's DeploymentKey match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net;
using System.Text;

namespace IxlaNo.Logging
{
    public class WindowsEventLogReader : IEventLogReader
    {
        public WindowsEventLogReader(bool filterByDeploymentKey)
        {
            FilterByDeploymentKey = filterByDeploymentKey;
            // Null when the AppDomain holds no DeploymentKey or holds a non-string value; then no
            // key condition is added.
            DeploymentKey = AppDomain.CurrentDomain.GetData("DeploymentKey") as string;
        }

        /// <summary>
        /// Retrieves the collection of <see cref="EventLogEntry"/> instances. The caller specifies paging and filtering.
        /// </summary>
        /// <param name="startOffset">Offset of the first <see cref="EventLogEntry"/>.</param>
        /// <param name="maxResults">Maximum count of result set.</param>
        /// <param name="filter">Filter criteria.</param>
        /// <returns>Collection of <see cref="EventLogEntry"/> instances.</returns>
        public List<EventLogEntry> GetEntries(int startOffset, int maxResults, EventLogFilter filter)
        {
            if (startOffset < 0)
            {
                throw new ArgumentOutOfRangeException(string.Format("{0} may not be a negative value", "startOffset"));
            }

            if (maxResults <= 0)
            {
                throw new ArgumentOutOfRangeException(string.Format("{0} must be greater than zero", "maxResults"));
            }

            // build the query string
            var queryStr = BuildQuery(filter);

            EventLogSession session;
            // An empty name or "localhost" reads locally; any other name is resolved through DNS
            // and the session connects to the resolved host name.
            if (!string.IsNullOrEmpty(filter.Machine) && !filter.Machine.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                session = new EventLogSession(Dns.GetHostEntry(filter.Machine).HostName);
            }
            else
            {
                session = new EventLogSession();
            }

            var entries = new List<EventLogEntry>();

            // The session is disposed only after the reader is done with it.
            using (session)
            {
                var query = new EventLogQuery(filter.LogName, PathType.LogName, queryStr);
                // Reversing makes the offset count from the newest record.
                query.ReverseDirection = filter.NewestFirst;
                query.Session = session;

                using (var log = new EventLogReader(query))
                {
                    // Records are fetched from the log service 256 at a time.
                    log.BatchSize = 256;

                    // Skips startOffset records in the query's direction; for example, offset 20
                    // with maxResults 10 returns the 21st to 30th matches.
                    log.Seek(System.IO.SeekOrigin.Begin, startOffset);

                    EventLogRecord rec = null;
                    for (int i = 0; i < maxResults; i++)
                    {
                        rec = log.ReadEvent() as EventLogRecord;
                        // Null means no more records, so a page can hold fewer than maxResults
                        // entries.
                        if (rec == null)
                        {
                            break;
                        }

                        var entry = Convert(rec);
                        entries.Add(entry);
                    }
                }
            }

            return entries;
        }

        private EventLogEntry Convert(EventLogRecord eventRecord)
        {
            var entry = new EventLogEntry(eventRecord.ProviderName);

            EventLogLevel level = EventLogLevel.Unspecified;
            try
            {
                // If the provider's metadata is missing, reading a display name throws
                // EventLogNotFoundException and the entry keeps its defaults. If parsing fails,
                // TryParse sets level to the enum's zero value.
                Enum.TryParse<EventLogLevel>(eventRecord.LevelDisplayName, out level);
                entry.Category = eventRecord.TaskDisplayName;
            }
            catch (EventLogNotFoundException)
            {
            }

            entry.EventID = eventRecord.Id;
            entry.MachineName = eventRecord.MachineName;
            entry.Message = eventRecord.FormatDescription();
            entry.Level = level;
            // A record without a creation time gets DateTime.MinValue.
            entry.TimeStamp = eventRecord.TimeCreated.GetValueOrDefault();
            // The user's SID string, or null when the record has no user.
            entry.UserName = eventRecord.UserId?.Value;

            return entry;
        }

        private string BuildQuery(EventLogFilter filter)
        {
            // Lifted comparison is false when either bound is null, so only a pair of set bounds
            // in reverse order throws.
            if (filter.From > filter.To)
            {
                throw new InvalidOperationException(string.Format("Invalid filter values. '{0}' cannot be greater than '{1}'", "From", "To"));
            }

            var queryParts = new List<string>();

            if (FilterByDeploymentKey)
            {
                if (!string.IsNullOrEmpty(DeploymentKey))
                {
                    // Each character becomes its code in lowercase hex, at least two digits, so
                    // "Ab" becomes "4162".
                    var hex = ConvertToHex(DeploymentKey);
                    queryParts.Add(string.Format("EventData/Binary=\"{0}\"", hex));
                }
            }

            if (!string.IsNullOrEmpty(filter.Source))
            {
                // The source name is quoted in the XPath with a quote character it does not
                // contain.
                queryParts.Add(string.Format("System/Provider[@Name={0}]", QuoteXPathLiteral(filter.Source)));
            }

            if (filter.From != null)
            {
                // Bounds are converted to UTC and written in round-trip format to match
                // SystemTime; an Unspecified kind is treated as local.
                queryParts.Add(string.Format("System/TimeCreated[@SystemTime>='{0}']", filter.From.Value.ToUniversalTime().ToString("O")));
            }

            if (filter.To != null)
            {
                queryParts.Add(string.Format("System/TimeCreated[@SystemTime<='{0}']", filter.To.Value.ToUniversalTime().ToString("O")));
            }
            // Warning maps to level 3, Error to 2, and Information to 0 or 4. Any other value,
            // including null, adds no condition.
            switch (filter.Level)
            {
                case EventLogLevel.Warning:
                    queryParts.Add("System/Level=3");
                    break;
                case EventLogLevel.Error:
                    queryParts.Add("System/Level=2");
                    break;
                case EventLogLevel.Information:
                    queryParts.Add("System[(Level=0 or Level=4)]");
                    break;
                default:
                    break;
            }

            var query = "*";
            if (queryParts.Any())
            {
                query = string.Join(" and ", queryParts);
            }

            // For example, source "App" with level Error gives *[System/Provider[@Name="App"] and
            // System/Level=2], and an empty filter gives *[*].
            return string.Format("*[{0}]", query);
        }

        public bool FilterByDeploymentKey { get; }

        public string DeploymentKey { get; }

        private static string QuoteXPathLiteral(string value)
        {
            // An XPath literal has no escape, so the delimiter must be a quote the value lacks;
            // O'Brien becomes "O'Brien".
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            if (!value.Contains("'"))
                return "'" + value + "'";
            throw new ArgumentException("The source name cannot contain both single and double quotes.");
        }

        private static string ConvertToHex(string str)
        {
            // Callers only pass a non-empty key, so the null branch is not reached from
            // BuildQuery.
            if (string.IsNullOrEmpty(str))
                return null;

            var sb = new StringBuilder();

            foreach (char c in str)
            {
                sb.Append(string.Format("{0:x2}", (int)c));
            }

            return sb.ToString();
        }
    }
}
