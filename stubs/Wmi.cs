// Stand-in for the WMI types of System.Management that src/UsbCom.cs calls: WMI is a Windows
// service, and Mono's System.Management throws NotImplementedException for
// ManagementEventWatcher.Start and ManagementClass.GetInstances. Compiled only when not building
// on Windows. Win32_SerialPort instances (PNPDeviceID, Name) come from the port list
// (stubs/PortList.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Stubs;

namespace System.Management
{
    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties) => this.properties = properties;

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName) => properties[propertyName];

        /// <summary>The Win32_SerialPort instance of one line of the list.</summary>
        internal static ManagementObject SerialPort(string line)
        {
            var (id, name) = PortList.Split(line);
            return new ManagementObject(new Dictionary<string, object> { ["PNPDeviceID"] = id, ["Name"] = name });
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties) { }
    }

    /// <summary>The instances of a class, read at once; it holds no handle to release.</summary>
    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        internal ManagementObjectCollection(IEnumerable<ManagementObject> instances) : base(instances) { }

        public void Dispose() { }
    }

    /// <summary>Serves the Win32_SerialPort class only; it holds no handle to release.</summary>
    public class ManagementClass : IDisposable
    {
        public ManagementClass(string path) { }

        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(PortList.Read(PortList.Path).Select(ManagementBaseObject.SerialPort));

        public void Dispose() { }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString) => QueryString = queryString;

        public string QueryString { get; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) => NewEvent = newEvent;

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// For an __InstanceCreationEvent or __InstanceDeletionEvent query, checks the list at the
    /// query's WITHIN interval and raises EventArrived on its own background thread, as WMI does,
    /// for each line that appeared or disappeared since the last check.
    /// </summary>
    public class ManagementEventWatcher
    {
        readonly WqlEventQuery query;

        public ManagementEventWatcher(WqlEventQuery query) => this.query = query;

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            bool creation = query.QueryString.Contains("__InstanceCreationEvent");
            double seconds = double.Parse(Regex.Match(query.QueryString, @"WITHIN\s+([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            string path = PortList.Path;
            var known = PortList.Read(path);
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                    var now = PortList.Read(path);
                    var changed = creation ? now.Except(known).ToList() : known.Except(now).ToList();
                    known = now;
                    foreach (string line in changed)
                    {
                        var newEvent = new ManagementBaseObject(new Dictionary<string, object> { ["TargetInstance"] = ManagementBaseObject.SerialPort(line) });
                        EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
                    }
                }
            }) { IsBackground = true }.Start();
        }
    }
}
