/*
 * Keeps file I/O off the callers: they only enqueue entries, and one background thread, started by
 * the constructor, appends each entry as a tab-separated line to a file named after the entry's
 * day. The LogEntry subclasses only fix the Kind column.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace ServerManager.Common {
    /// <summary>
    /// Queues log entries and appends them from a background thread, one line each, to the day's file
    /// in the log folder.
    /// </summary>
    public class ThreadWriteToFile {
        public readonly string logFolder = Path.GetFullPath("Logs");
        private readonly BlockingCollection<LogEntry> queue = new BlockingCollection<LogEntry>();

        public ThreadWriteToFile() {
            // A background thread does not keep the process alive.
            new Thread(Write) { IsBackground = true, Name = "ThreadWriteToFile" }.Start();
        }

        public void Enqueue(LogEntry entry) {
            queue.Add(entry);
        }

        private void Write() {
            foreach (LogEntry entry in queue.GetConsumingEnumerable()) {
                try {
                    Directory.CreateDirectory(logFolder);
                    // The file name comes from the entry's own Time, so an entry made at
                    // 23:59:59.999 goes into that day's file even if it is written after midnight;
                    // an IOException drops that entry and the loop goes on.
                    File.AppendAllText(Path.Combine(logFolder, entry.Time.ToString("yyyyMMdd") + ".log"), entry + Environment.NewLine);
                } catch (IOException) {}
            }
        }
    }

    public class LogEntry {
        public readonly DateTime Time = DateTime.Now;
        public readonly string Kind;
        public readonly string Title;
        public readonly string Text;

        public LogEntry(string kind, string title, string text) {
            Kind = kind;
            Title = title;
            Text = text;
        }

        public override string ToString() {
            // "\r\n" is replaced before '\n', so a Windows line break becomes one space, not two.
            return (Time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + Kind + "\t" + Title + "\t" + Text).Replace("\r\n", " ").Replace('\n', ' ');
        }
    }

    public class SQLLog : LogEntry {
        public SQLLog(string status, string sql) : base("SQL", status, sql) {}
    }

    public class EventLog : LogEntry {
        public EventLog(string title, string text) : base("EVENT", title, text) {}
    }

    public class ErrorLog : LogEntry {
        public ErrorLog(string title, string text) : base("ERROR", title, text) {}
    }
}
