// Stand-in for BepInEx: log levels, log events, listeners and the dispatcher that feeds them
using System;
using System.Collections;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>
    /// Source is a plain string in this stub, while BepInEx passes an ILogSource and prints its
    /// SourceName in ToString.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, string source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public string Source { get; }

        public override string ToString()
        {
            return string.Format("[{0,-7}:{1,10}] {2}", Level, Source, Data);
        }
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public static class Logger
    {
        private static readonly ListenerCollection s_listeners = new ListenerCollection();

        public static ICollection<ILogListener> Listeners
        {
            get { return s_listeners; }
        }

        // Sends one event to every listener registered at this moment. Listeners may be added or removed
        // meanwhile, from this or another thread, and may log themselves.
        internal static void Log(LogLevel level, object data, string source)
        {
            LogEventArgs args = new LogEventArgs(data, level, source);
            foreach (ILogListener listener in s_listeners.Snapshot())
            {
                // The sender handed to listeners is the source string here, where BepInEx passes
                // the log source object itself.
                listener.LogEvent(source, args);
            }
        }

        private sealed class ListenerCollection : ICollection<ILogListener>
        {
            private readonly List<ILogListener> _items = new List<ILogListener>();

            public ILogListener[] Snapshot()
            {
                lock (_items) { return _items.ToArray(); }
            }

            public int Count
            {
                get { lock (_items) { return _items.Count; } }
            }

            public bool IsReadOnly
            {
                get { return false; }
            }

            public void Add(ILogListener item)
            {
                lock (_items) { _items.Add(item); }
            }

            public void Clear()
            {
                lock (_items) { _items.Clear(); }
            }

            public bool Contains(ILogListener item)
            {
                lock (_items) { return _items.Contains(item); }
            }

            public void CopyTo(ILogListener[] array, int arrayIndex)
            {
                lock (_items) { _items.CopyTo(array, arrayIndex); }
            }

            public bool Remove(ILogListener item)
            {
                lock (_items) { return _items.Remove(item); }
            }

            public IEnumerator<ILogListener> GetEnumerator()
            {
                return ((IEnumerable<ILogListener>)Snapshot()).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
