// Stand-in for WMI's event watcher (System.Management): not the framework's code, and no WMI.
// The plugged devices are the subfolders of the folder named by the environment variable USB_DEVICES,
// each a Win32_PnPEntity whose Caption is the folder's name. Only the members MFS100 uses are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class WqlEventQuery
    {
        internal readonly string QueryString;

        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    /// <summary>
    /// Polls the plugged devices every WITHIN seconds of its query, and raises EventArrived for each
    /// device that appeared (__InstanceCreationEvent) or went (__InstanceDeletionEvent) since the list
    /// before; the first list is taken at Start.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private ManualResetEvent stopped;

        public WqlEventQuery Query { get; set; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            string eventClass = Regex.Match(Query.QueryString, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string within = Regex.Match(Query.QueryString, @"WITHIN\s+([0-9.]+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string targetClass = Regex.Match(Query.QueryString, @"ISA\s+'(\w+)'", RegexOptions.IgnoreCase).Groups[1].Value;
            TimeSpan interval = TimeSpan.FromSeconds(double.Parse(within, CultureInfo.InvariantCulture));

            Stop();
            ManualResetEvent stop = stopped = new ManualResetEvent(false);
            List<string> devices = Plugged(targetClass);

            Thread poller = new Thread(() =>
            {
                while (!stop.WaitOne(interval))
                {
                    List<string> now = Plugged(targetClass);
                    IEnumerable<string> changed = eventClass == "__InstanceCreationEvent" ? now.Except(devices)
                        : eventClass == "__InstanceDeletionEvent" ? devices.Except(now) : Enumerable.Empty<string>();

                    foreach (string caption in changed)
                    {
                        ManagementBaseObject entity = new ManagementBaseObject(targetClass, new Dictionary<string, object> { { "Caption", caption } });
                        EventArrivedEventHandler handler = EventArrived;
                        if (handler != null)
                        {
                            handler(this, new EventArrivedEventArgs(new ManagementBaseObject(eventClass, new Dictionary<string, object> { { "TargetInstance", entity } })));
                        }
                    }
                    devices = now;
                }
            });
            poller.IsBackground = true;
            poller.Start();
        }

        public void Stop()
        {
            if (stopped != null)
            {
                stopped.Set();
                stopped = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// The captions of the plugged devices of the class: the subfolders of $USB_DEVICES.
        /// </summary>
        private static List<string> Plugged(string targetClass)
        {
            string usb = Environment.GetEnvironmentVariable("USB_DEVICES");
            if (targetClass != "Win32_PnPEntity" || string.IsNullOrEmpty(usb) || !Directory.Exists(usb))
            {
                return new List<string>();
            }
            return Directory.GetDirectories(usb).Select(Path.GetFileName).ToList();
        }
    }
}
