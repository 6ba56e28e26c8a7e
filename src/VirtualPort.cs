/*
 * Picks two free COM port names on construction, then creates or deletes a linked pair under those
 * names through two native imports. It remembers whether the pair exists so that creation is not
 * repeated.
 */
using System.Linq;
using System.Runtime.InteropServices;

namespace SollaBex
{
    class VirtualPort
    {
        public string OurPortName { get; set; } = string.Empty;
        public string TheirPortName { get; set; } = string.Empty;
        private bool portsCreated;

        [DllImport("vspdctl.dll")]
        public static extern bool CreatePair(string port1, string port2);
        [DllImport("vspdctl.dll")]
        public static extern bool DeletePair(string port);

        public VirtualPort() { SelectTwoPortNumber(); }

        private void SelectTwoPortNumber()
        {
            var availablePorts = System.IO.Ports.SerialPort.GetPortNames();
            // COM20 and COM21 are used only when neither is present; if either one exists, the
            // search starts at COM22.
            if (!availablePorts.Contains("COM20") && !availablePorts.Contains("COM21"))
            {
                OurPortName = "COM20";
                TheirPortName = "COM21";
            }
            else
            {
                string portName = "COM";
                string portNumber = "22";

                int count = 0;
                bool success = false;
                // Each pass tests a consecutive pair, portNumber and portNumber+1, and on a clash
                // advances by two: a busy COM22/COM23 moves the search to COM24/COM25. The loop
                // ends once count reaches 100 without success, which leaves both names empty.
                while (!success && count < 100)
                {
                    count = int.Parse(portNumber);
                    count++;

                    if (availablePorts.Contains(portName + portNumber) || availablePorts.Contains(portName + count))
                    {
                        count++;
                        portNumber = count.ToString();
                    }
                    else
                        success = true;
                }
                if (success)
                {
                    OurPortName = portName + portNumber;
                    TheirPortName = portName + count.ToString();
                }
            }
        }

        public bool CreateVirtualPair()
        {
            if (portsCreated)
                return true;

            // Empty names mean no free pair was found, so nothing is created.
            if (OurPortName.Equals("") || TheirPortName.Equals(""))
                return false;

            if(CreatePair(OurPortName, TheirPortName))
                portsCreated = true;
            else
                portsCreated = false;

            return portsCreated;
        }

        public void DeleteVirtualPair()
        {
            // If deletion fails, portsCreated stays true, so a later CreateVirtualPair returns
            // true without creating anything.
            if (DeletePair(OurPortName))
                portsCreated = false;
        }
    }
}
