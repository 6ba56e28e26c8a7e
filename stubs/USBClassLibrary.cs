// Stand-in for USBClassLibrary (USBClass, the SetupAPI/WM_DEVICECHANGE USB device library used
// by the older window src/frmSollaBex.cs). Only the members frmSollaBex calls.
// Devices are looked up by VID and PID in the port list (stubs/PortList.cs); the COM port is what
// is inside the parentheses at the end of Name.
// The real library raises USBDeviceAttached/USBDeviceRemoved from WM_DEVICECHANGE passed to
// ProcessWindowsMessage; nothing sends that message here, so while registered a one-second poll
// of the list raises them (on the form's thread when the form has a handle).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Stubs;

namespace USBClassLibrary
{
    public class USBClass
    {
        public struct DeviceProperties
        {
            public string COMPort;
        }

        public class USBDeviceEventArgs : EventArgs
        {
        }

        public delegate void USBDeviceEventHandler(object sender, USBDeviceEventArgs e);

        public event USBDeviceEventHandler USBDeviceAttached;
        public event USBDeviceEventHandler USBDeviceRemoved;

        System.Threading.Timer poll;
        Form form;
        List<string> known = new List<string>();
        readonly object gate = new object();

        public bool RegisterForDeviceChange(bool register, Form form)
        {
            lock (gate)
            {
                poll?.Dispose();
                poll = null;
                if (register)
                {
                    this.form = form;
                    known = PortList.Read(PortList.Path);
                    poll = new System.Threading.Timer(_ => CheckList(), null, 1000, 1000);
                }
            }
            return true;
        }

        /// <summary>Any WM_DEVICECHANGE passed here just checks the list at once.</summary>
        public void ProcessWindowsMessage(ref Message m) => CheckList();

        void CheckList()
        {
            bool added, removed;
            lock (gate)
            {
                var now = PortList.Read(PortList.Path);
                added = now.Except(known).Any();
                removed = known.Except(now).Any();
                known = now;
            }
            if (added) Raise(USBDeviceAttached);
            if (removed) Raise(USBDeviceRemoved);
        }

        void Raise(USBDeviceEventHandler handler)
        {
            if (handler == null) return;
            var args = new USBDeviceEventArgs();
            Form f = form;
            if (f != null && f.IsHandleCreated && !f.IsDisposed)
            {
                try { f.BeginInvoke((Action)(() => handler(this, args))); }
                catch (InvalidOperationException) { } // the form is closing
            }
            else
                handler(this, args);
        }

        /// <summary>
        /// True when a listed port has this VID and PID; fills COMPort when getCOMPort is set.
        /// </summary>
        public static bool GetUSBDevice(uint VID, uint PID, ref DeviceProperties DP, bool getCOMPort)
        {
            string wanted = string.Format(CultureInfo.InvariantCulture, "VID_{0:X4}&PID_{1:X4}", VID, PID);
            foreach (string line in PortList.Read(PortList.Path))
            {
                var (deviceId, listedName) = PortList.Split(line);
                string[] id = deviceId.Split('\\');
                if (id.Length < 2 || !string.Equals(id[1], wanted, StringComparison.OrdinalIgnoreCase))
                    continue;
                string name = listedName.Trim();
                if (getCOMPort)
                {
                    int open = name.LastIndexOf('(');
                    DP.COMPort = open >= 0 && name.EndsWith(")") ? name.Substring(open + 1, name.Length - open - 2) : "";
                }
                return true;
            }
            return false;
        }
    }
}
