/*
 * Reads one page of event log entries that match a filter, starting at an offset.
 */
#region
using System.Collections.Generic;
#endregion

namespace IxlaNo.Logging
{
    public interface IEventLogReader
    {
        List<EventLogEntry> GetEntries(int startOffset, int maxResults, EventLogFilter filter);
    }
}
