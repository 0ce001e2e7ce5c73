// Stand-in for Microsoft Enterprise Library's Logging block (not served by NuGet for this
// project): log entries go to System.Diagnostics.Trace, whose listeners the host configures.
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    /// <summary>
    /// Logger.Write sends each message as one Trace line, either in LogEntry.ToString form or
    /// labelled Information [General], without Enterprise Library's category routing or filters.
    /// </summary>
    public class LogEntry
    {
        public object Message { get; set; }
        public int Priority { get; set; }
        public int EventId { get; set; }
        public TraceEventType Severity { get; set; }
        public string Title { get; set; }
        public IDictionary<string, object> ExtendedProperties { get; set; }
        public ICollection<string> Categories { get; } = new List<string>();

        public LogEntry()
        {
        }

        public LogEntry(object message, string category, int priority, int eventId, TraceEventType severity, string title, IDictionary<string, object> properties)
        {
            Message = message;
            Categories.Add(category);
            Priority = priority;
            EventId = eventId;
            Severity = severity;
            Title = title;
            ExtendedProperties = properties;
        }

        public override string ToString()
        {
            return Severity + " [" + string.Join(",", Categories) + "] " + Title + ": " + Message;
        }
    }

    public static class Logger
    {
        public static void Write(object message)
        {
            Trace.WriteLine(message is LogEntry ? message.ToString() : "Information [General] " + message);
        }
    }
}
