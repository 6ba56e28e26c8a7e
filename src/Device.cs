/*
 * Holds one static list of detected devices, each pairing a port name with a communication type.
 * The static constructor creates the empty list before first use, and the static queries search
 * that list by type.
 */
using System.Collections.Generic;
using System.Linq;

namespace SollaBex
{
    public class Device
    {
        public Device()
        {
            Communication = CommunicationType.Unknown;
            Port = string.Empty;
        }
        public Device(string port, CommunicationType type)
        {
            Communication = type;
            Port = port;
        }

        public static List<Device> Devices { get; set; }
        public static int DeviceCount => Devices.Count;
        public string Port { get; set; }
        CommunicationType communication;
        public CommunicationType Communication
        {
            get => communication; 
            set => communication = value;
        }

        public static bool IsAnyConnected() => Devices.Count > 0;
        public static bool DeviceExists(CommunicationType communication) => Devices.Any(d => d.Communication == communication);
        /// <summary>
        /// Returns the port of the first device of that type in list order, or an empty string when
        /// none matches, so callers test for empty rather than null.
        /// </summary>
        public static string GetPort(CommunicationType communication)
        {
            var device = Devices.FirstOrDefault(d => d.Communication == communication);
            if (device != null)
                return device.Port;

            return string.Empty;
        }

        /// <summary>
        /// Clears the shared static list, so every caller sees it empty, not only this instance.
        /// </summary>
        public void Reset() => Devices.Clear();

        static Device()
        {
            Devices = new List<Device>();
        }
    }
}
