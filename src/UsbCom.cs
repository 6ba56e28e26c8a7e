/*
 * Detects serial ports that belong to three recognised modules by the vendor and product IDs in
 * their Plug and Play device ID. It keeps Device.Devices in step with them and raises
 * DeviceInserted or DeviceRemoved with the COM port name. StartScanForModule first starts two WMI
 * watchers that poll for created and deleted Win32_SerialPort instances, then enumerates the ports
 * already present. Both paths pass the ID through ExtractVidPid and GetModule, map the BT module
 * to CommunicationType.BT and the other two to USB. OnDeviceChanged handles the watcher events off
 * the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace SollaBex
{
    class UsbCom
    {
        private ManagementEventWatcher insertWatcher;
        private ManagementEventWatcher removeWatcher;

        public event Action<string, CommunicationType> DeviceInserted;
        public event Action<string, CommunicationType> DeviceRemoved;

        enum ModuleType { E1, E3, BT, Unknown }

        const uint E1_VID = 0x0483;
        const uint E1_PID = 0x5740;
        const uint E3_VID = 0x0525;
        const uint E3_PID = 0xA4A7;
        // BLE BT dongle VID and PID
        const uint BLE_DONGLE_VID = 0x2458;
        const uint BLE_DONGLE_PID = 0x0001;

        /// <summary>
        /// Expects an ID shaped like USB\VID_0483&amp;PID_5740\...: the backslash split takes the
        /// second part, the '&amp;' split gives VID_0483 and PID_5740, and the text after each '_'
        /// is parsed as hex to 0x0483 and 0x5740. Any other shape, such as no backslash, no
        /// underscore or non-hex digits, throws inside the try and yields false with both IDs zero.
        /// </summary>
        private static bool ExtractVidPid(string deviceIdString, out uint vid, out uint pid)
        {
            try
            {
                string[] deviceIdParts = deviceIdString.Split('\\');
                string[] vidpid = deviceIdParts[1].Split('&');
                if (vidpid.Length < 2)
                {
                    vid = 0;
                    pid = 0;
                    return false;
                }

                string[] vidParts = vidpid[0].Split('_');
                string[] pidParts = vidpid[1].Split('_');

                vid = uint.Parse(vidParts[1], System.Globalization.NumberStyles.HexNumber);
                pid = uint.Parse(pidParts[1], System.Globalization.NumberStyles.HexNumber);

                return true;
            }
            catch
            {
                vid = 0;
                pid = 0;
                return false;
            }
        }

        private static ModuleType GetModule(string deviceIdString)
        {
            // A failed parse is reported as Unknown, so both callers ignore ports whose IDs cannot
            // be read.
            if (!ExtractVidPid(deviceIdString, out uint vid, out uint pid))
                return ModuleType.Unknown;

            else if (vid == E1_VID && pid == E1_PID)
                return ModuleType.E1;

            else if (vid == E3_VID && pid == E3_PID)
                return ModuleType.E3;

            //search for BT dongle
            else if (vid == BLE_DONGLE_VID && pid == BLE_DONGLE_PID)
                return ModuleType.BT;

            else
                return ModuleType.Unknown;
        }

        public void StartScanForModule()
        {
            // WITHIN 2 makes WMI poll every two seconds, so an insertion or removal can be
            // reported up to about that long after it happens.
            var insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_SerialPort'");
            insertWatcher = new ManagementEventWatcher(insertQuery);
            insertWatcher.EventArrived += (_, e) => OnDeviceChanged(true, e);
            insertWatcher.Start();

            var removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_SerialPort'");
            removeWatcher = new ManagementEventWatcher(removeQuery);
            removeWatcher.EventArrived += (_, e) => OnDeviceChanged(false, e);
            removeWatcher.Start();

            // check already connected devices by USB
            var searcher = new ManagementClass("Win32_SerialPort");
            var instances = searcher.GetInstances();
            foreach (ManagementObject queryObject in instances)
            {
                string deviceIdString = queryObject.GetPropertyValue("PNPDeviceID").ToString();
                var moduleType = GetModule(deviceIdString);

                if (moduleType == ModuleType.E1 || moduleType == ModuleType.E3 || moduleType == ModuleType.BT)
                {
                    var communication = moduleType == ModuleType.BT ? CommunicationType.BT : CommunicationType.USB;
                    string comport = GetComPort(queryObject.GetPropertyValue("Name").ToString());
                    Device.Devices.Add(new Device(comport, communication));
                    // Here the event is raised synchronously on the thread that called
                    // StartScanForModule.
                    DeviceInserted?.Invoke(comport, communication);
                }
            }
            instances.Dispose();
            searcher.Dispose();
        }

        private void OnDeviceChanged(bool isInsertion, EventArrivedEventArgs e)
        {
            var instance = (ManagementBaseObject)e.NewEvent["TargetInstance"];
            string deviceId = instance.GetPropertyValue("PNPDeviceID").ToString();
            // A local, as the two watchers run this on their own threads.
            var moduleType = GetModule(deviceId);

            if (moduleType == ModuleType.E1 || moduleType == ModuleType.E3 || moduleType == ModuleType.BT)
            {
                string comPort = GetComPort(instance.GetPropertyValue("Name").ToString());
                var communication = moduleType == ModuleType.BT ? CommunicationType.BT : CommunicationType.USB;

                if (isInsertion)
                {
                    Device.Devices.Add(new Device(comPort, communication));
                    DeviceInserted?.Invoke(comPort, communication);
                }
                else
                {
                    // Removal matches port and type together and drops every matching entry.
                    // DeviceRemoved is raised even when no entry was in the list.
                    Device.Devices.RemoveAll(d => d.Port == comPort && d.Communication == communication);
                    DeviceRemoved?.Invoke(comPort, communication);
                }
            }
        }

        /// <summary>
        /// Takes the text after the first '(' and drops its last character, so a name like USB
        /// Serial Device (COM7) yields COM7. A name without '(' throws IndexOutOfRangeException.
        /// </summary>
        private static string GetComPort(string nameString)
        {
            string[] parts = nameString.Split('(');
            return parts[1].Remove(parts[1].Length - 1, 1);
        }
    }
}
