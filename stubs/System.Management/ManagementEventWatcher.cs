// Stand-in for WMI and the g-sensor: only the calls StartModeDetection and StopModeDetection
// make. An event arrives each time the content of the file named by GALVIVIA_GSENSOR changes.
using System;
using System.Threading;

namespace System.Management
{
    public class EventQuery
    {
        internal readonly string queryString;

        internal EventQuery(string queryString)
        {
            this.queryString = queryString;
        }
    }

    public class WqlEventQuery : EventQuery
    {
        public WqlEventQuery(string queryOrEventClassName) : base(queryOrEventClassName)
        {
        }
    }

    public class ManagementScope
    {
        private readonly string path;

        public ManagementScope(string path)
        {
            this.path = path;
        }

        public void Connect()
        {
            GSensor.CheckNamespace(path);
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        /// <summary>
        /// These arguments carry no NewEvent object, unlike System.Management, whose
        /// EventArrivedEventArgs hands the handler the WMI event instance.
        /// </summary>
        internal EventArrivedEventArgs()
        {
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly EventQuery query;
        private Thread thread;
        private ManualResetEvent stopped;

        public ManagementEventWatcher(EventQuery query)
        {
            this.query = query;
        }

        public ManagementScope Scope { get; set; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            // Without a scope the watcher would look in root\cimv2, which has no g-sensor.
            if (Scope == null)
            {
                throw new ManagementException("Invalid class");
            }
            Scope.Connect();
            string[] words = query.queryString.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (!string.Equals(string.Join(" ", words), "SELECT * FROM EVRITRA_GSENSOR_EVENT", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid class");
            }
            stopped = new ManualResetEvent(false);
            thread = new Thread(Poll);
            thread.IsBackground = true;
            thread.Start(stopped);
        }

        public void Stop()
        {
            if (thread == null)
            {
                return;
            }
            stopped.Set();
            thread.Join();
            stopped.Dispose();
            thread = null;
        }

        private void Poll(object state)
        {
            WaitHandle stop = (WaitHandle)state;
            string last = GSensor.Read();
            // Instead of WMI notifications, the file is polled every 100 ms, and only text that
            // differs from the last read raises an event, so a change undone within one interval
            // raises none.
            while (!stop.WaitOne(100))
            {
                string current = GSensor.Read();
                if (current == last)
                {
                    continue;
                }
                last = current;
                EventArrivedEventHandler handler = EventArrived;
                if (handler == null)
                {
                    continue;
                }
                try
                {
                    handler(this, new EventArrivedEventArgs());
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
