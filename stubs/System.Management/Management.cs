// Stand-in for Windows' WMI (System.Management), with only what UsbDeviceDetection.cs calls. The
// Win32_USBControllerDevice instances are the entries of the environment variable FTD2XX_DEVICES
// (see stubs/FTD2XX_NET): once started, a watcher reads them every WithinInterval and raises
// EventArrived for each entry that was not there at the last look.
using System.Linq;
using System.Threading;

namespace System.Management
{
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ConnectionOptions Options { get; } = new ConnectionOptions();

        public ManagementScope(string path)
        {
        }
    }

    public class WqlEventQuery
    {
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
        public string Condition { get; set; }
    }

    public class EventArrivedEventArgs : EventArgs { }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private readonly WqlEventQuery Query;
        private Timer Poll;
        private string[] LastLook;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            Query = query;
        }

        private static string[] Instances()
        {
            return (Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
        }

        public void Start()
        {
            LastLook = Instances();
            Poll = new Timer(_ =>
            {
                string[] now = Instances();
                foreach (string created in now.Except(LastLook))
                {
                    EventArrived?.Invoke(this, new EventArrivedEventArgs());
                }
                LastLook = now;
            }, null, Query.WithinInterval, Query.WithinInterval);
        }

        public void Stop()
        {
            Poll?.Dispose();
            Poll = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
