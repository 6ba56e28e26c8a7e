/*
 * Runs UsbCom's module scan over a port list kept in a temporary file, which the SOLLABEX_PORTS
 * variable names. The tests rewrite that file to plug and unplug entries, then check the recorded
 * DeviceInserted and DeviceRemoved events and the contents of Device.Devices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SollaBex;
using Xunit;

namespace SollaBex.Tests
{
    /// <summary>
    /// UsbCom as the window starts it, over the port list that the WMI stand-in serves.
    /// </summary>
    public class UsbComTests
    {
        /// <summary>
        /// Each entry is a device id, a tab, then a description that ends with the port in
        /// parentheses.
        /// </summary>
        const string E1 = "USB\\VID_0483&PID_5740\\A1\tUSB Serial Device (/dev/pts/91)";
        const string E3 = "USB\\VID_0525&PID_A4A7\\A3\tUSB Serial Device (/dev/pts/93)";
        const string Dongle = "USB\\VID_2458&PID_0001\\B1\tBluegiga Bluetooth Low Energy (/dev/pts/92)";
        const string Unknown = "USB\\VID_1234&PID_5678\\C1\tUSB Serial Device (/dev/pts/94)";

        /// <summary>
        /// The handlers add "port type" strings here under a lock, because the second test reads
        /// the lists while the scan keeps running.
        /// </summary>
        readonly List<string> inserted = new List<string>();
        readonly List<string> removed = new List<string>();
        readonly string list = Path.GetTempFileName();

        UsbCom Start(params string[] lines)
        {
            // The variable and the file must be ready before UsbCom is built, and Devices is
            // cleared so that earlier tests leave nothing behind.
            Environment.SetEnvironmentVariable("SOLLABEX_PORTS", list);
            File.WriteAllLines(list, lines);
            Device.Devices.Clear();
            var usbCom = new UsbCom();
            usbCom.DeviceInserted += (port, type) => { lock (inserted) inserted.Add(port + " " + type); };
            usbCom.DeviceRemoved += (port, type) => { lock (removed) removed.Add(port + " " + type); };
            usbCom.StartScanForModule();
            return usbCom;
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls for about ten seconds at most and returns either way, so a timeout shows up in
            // the assertions that follow.
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        }

        [Fact]
        public void ModulesListedAtStartAreReported()
        {
            // The assertions come right away, so the first scan must report before
            // StartScanForModule returns, and Unknown must raise no event.
            Start(E1, Unknown, Dongle);

            Assert.Equal(new[] { "/dev/pts/91 USB", "/dev/pts/92 BT" }, inserted);
            Assert.Equal(new[] { "/dev/pts/91 USB", "/dev/pts/92 BT" }, Device.Devices.Select(d => d.Port + " " + d.Communication));
        }

        [Fact]
        public void PluggedAndUnpluggedModulesAreReported()
        {
            Start(E1);

            File.WriteAllLines(list, new[] { E1, Unknown, E3 });
            WaitFor(() => inserted.Count > 1);
            File.WriteAllLines(list, new[] { E3 });
            WaitFor(() => removed.Count > 0);
            // The extra wait gives late or duplicate events time to appear in the lists.
            Thread.Sleep(2500);

            Assert.Equal(new[] { "/dev/pts/91 USB", "/dev/pts/93 USB" }, inserted);
            Assert.Equal(new[] { "/dev/pts/91 USB" }, removed);
            Assert.Equal(new[] { "/dev/pts/93" }, Device.Devices.Select(d => d.Port));
        }
    }
}
