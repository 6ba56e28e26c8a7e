// The port list that the WMI and USBClassLibrary stand-ins serve: a plain text file named by the
// environment variable SOLLABEX_PORTS, one line per serial port, "<PNPDeviceID><TAB><Name>",
// written by the device stand-in (stubs/device.c) while it runs. No variable or no file: no ports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs
{
    internal static class PortList
    {
        public static string Path => Environment.GetEnvironmentVariable("SOLLABEX_PORTS");

        public static List<string> Read(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    return File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
            }
            catch (IOException) { }
            return new List<string>();
        }

        /// <summary>The PNPDeviceID and the Name of one line; a line without a tab has no name.</summary>
        public static (string Id, string Name) Split(string line)
        {
            string[] parts = line.Split('\t');
            return (parts[0], parts.Length > 1 ? parts[1] : "");
        }
    }
}
