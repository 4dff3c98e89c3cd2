/*
 * Collects log entries into one shared observable collection for UI binding, and touches that
 * collection only through a dispatcher proxy. Entries that arrive before SetDispatcher is called
 * wait in a concurrent queue, and SetDispatcher replays them through AddEntry. Calls from threads
 * without dispatcher access are posted with BeginInvoke, so adds and clears run on the dispatcher
 * thread, and the oldest items are dropped once the cap is exceeded.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;

namespace OBVATO.Cat.Core.Logging
{
    public class LogEventProvider
    {
        /// <summary>
        /// Lazy creates the single instance on first use of Instance.
        /// </summary>
        private static readonly Lazy<LogEventProvider> _instance =
            new(() => new LogEventProvider());

        public static LogEventProvider Instance => _instance.Value;


        public ObservableCollection<LogEntry> LogEntries { get; } = new ObservableCollection<LogEntry>();

        private int _maxEntries = 1000000;
        private ConcurrentQueue<LogEntry> _pendingEntries = new ConcurrentQueue<LogEntry>();
        private IDispatcherProxy _dispatcherProxy;

        private LogEventProvider() { }

        public void SetDispatcher(IDispatcherProxy dispatcherProxy)
        {
            _dispatcherProxy = dispatcherProxy;
            ProcessPendingEntries();
        }

        /// <summary>
        /// The new cap is applied only on the next add, which trims the collection then.
        /// </summary>
        public void SetMaxEntries(int maxEntries)
        {
            _maxEntries = maxEntries;
        }

        public void AddEntry(LogEntry entry)
        {
            if (_dispatcherProxy == null)
            {
                // Queue the entry until the dispatcher is set
                _pendingEntries.Enqueue(entry);
                return;
            }

            if (!_dispatcherProxy.CheckAccess())
            {
                _dispatcherProxy.BeginInvoke(() =>
                {
                    AddEntryToCollection(entry);
                });
            }
            else
            {
                AddEntryToCollection(entry);
            }
        }

        private void AddEntryToCollection(LogEntry entry)
        {
            LogEntries.Add(entry);

            // Remove old entries if we exceed the maximum
            while (LogEntries.Count > _maxEntries)
            {
                LogEntries.RemoveAt(0);
            }
        }

        private void ProcessPendingEntries()
        {
            if (_dispatcherProxy == null)
                return;

            while (_pendingEntries.TryDequeue(out var entry))
            {
                AddEntry(entry);
            }
        }

        public void Clear()
        {
            // Without a dispatcher this returns and leaves queued pending entries in place.
            if (_dispatcherProxy == null)
                return;

            if (!_dispatcherProxy.CheckAccess())
            {
                _dispatcherProxy.BeginInvoke(() =>
                {
                    LogEntries.Clear();
                });
            }
            else
            {
                LogEntries.Clear();
            }
        }
    }
}
