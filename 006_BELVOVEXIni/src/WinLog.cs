/*
 * Writes messages to a Windows event log under a given journal and source, and registers the
 * source on construction if it is not already registered. Add maps a level to an entry type and
 * can skip a message that is the same as the previous one. If a write fails, the instance switches
 * permanently to the Application log and prefixes each message with the former journal and source.
 */
using System;
using System.Diagnostics;

namespace BELVOVEX.Ini
{
    /// <summary>
    /// Класс работы с журналом событий Windows
    /// </summary>
    public class WinLog : IDisposable
    {
        private EventLog eventLog;
        public string Journal { get; private set; }
        public string Source { get; private set; }
        private object _syncLock = new object();

        private string lastMessage = "";
        private string prefix = "";
        public bool SupressRepeatingMessages = false;

        public WinLog(string journal, string source)
        {
            lock (_syncLock)
            {
                try
                {
                    // Checking or creating a source can throw, for example without administrator
                    // rights. The empty catch ignores this, and the finally block still builds the
                    // log object.
                    if (!EventLog.SourceExists(source))
                        EventLog.CreateEventSource(source, journal);
                }
                catch
                {
                }
                finally
                {
                    eventLog = new EventLog(journal);
                    eventLog.Source = source;
                    Journal = journal;
                    Source = source;
                }
            }
        }
        public void Dispose()
        {
            if (eventLog != null)
                eventLog.Dispose();
        }
        public void Add(string message)
        {
            Add(message, 0);
        }
        public void Add(string message, int level)
        {
            lock(_syncLock)
            {
                // Only the immediately previous message is compared, so the sequence A, A, B, A
                // writes A, B, A.
                if (SupressRepeatingMessages && message == lastMessage) return;
                lastMessage = message;
                // The outer catch swallows every failure, including a failed fallback write, so
                // Add never throws.
                try
                {
                    EventLogEntryType type = EventLogEntryType.Information;
                    // Levels other than 0 to 2 stay Information, but the raw level is still passed
                    // as the event ID.
                    switch (level)
                    {
                        case 0: type = EventLogEntryType.Information; break;
                        case 1: type = EventLogEntryType.Warning; break;
                        case 2: type = EventLogEntryType.Error; break;
                    }
                    try
                    {
                        eventLog.WriteEntry(prefix + message, type, level);
                    }
                    catch (Exception)
                    {
                        eventLog = new EventLog("Application");
                        eventLog.Source = "Application";
                        // The prefix must be built before Journal and Source are overwritten.
                        // Otherwise it would read "Application:Application: ".
                        prefix = Journal + ":" + Source + ": ";
                        Journal = "Application";
                        Source = "Application";
                        eventLog.WriteEntry(prefix + message, type, level);
                    }
                }
                catch
                {
                }
            }
        }
    }
}
