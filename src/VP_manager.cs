/*
 * Picks two unused COM port names and creates or deletes a virtual port pair under them through
 * the native vspdctl.dll calls. The constructor fixes the names once, from the ports SerialPort
 * reports at that moment. createVirtualPair and deleteVirtualPair then use those names, and
 * portsCreated records whether the last call left a pair in place.
 */
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Linq;

namespace SollaBex
{
    class VP_manager
    {
        #region VP_manager_variables

        private string myPortName = "";
        private string theirPortName = "";

        private bool portsCreated;
        #endregion

        #region attributes

        [DllImport("vspdctl.dll")]
        public static extern bool CreatePair(string port1, string port2);
        [DllImport("vspdctl.dll")]
        public static extern bool DeletePair(string port);

        #endregion

        #region Methods

        public VP_manager()
        {
            selectTwoPortNumber();
        }

        private void selectTwoPortNumber()
        {
            string[] portNames = SerialPort.GetPortNames();

            // COM20/COM21 is taken only if neither name is in use; otherwise the search starts at
            // COM22.
            if (!portNames.Contains("COM20") && !portNames.Contains("COM21"))
            {
                myPortName = "COM20";
                theirPortName = "COM21";
                return;
            }

            string firstPart = "COM", secondPart = "22";
            
            int currentNum = 0;
            
            bool findTwoGoodPort = false; 
            
            // Checks consecutive pairs (22,23), (24,25) and so on: with secondPart "22",
            // currentNum becomes 23; if either is taken, secondPart jumps to "24". The last pair
            // tried is (98,99), after which currentNum reaches 100; if all are taken both names
            // stay empty.
            while (! findTwoGoodPort && currentNum < 100)
            {
                currentNum = int.Parse(secondPart);
                currentNum++;
                
                if (portNames.Contains(firstPart + secondPart) || portNames.Contains(firstPart + currentNum.ToString()))
                {
                    currentNum++;
                    secondPart = currentNum.ToString();
                }
                else
                {
                    //currentNum stays as it's incremented at the beginning
                    findTwoGoodPort = true;
                }
            }

            if(findTwoGoodPort)
            {
                myPortName = firstPart + secondPart;
                theirPortName = firstPart + currentNum.ToString();
            }
        }

        public string getVSPname()
        {
            return myPortName;
        }

        public string getVCPname2()
        {
            return theirPortName;
        }

        public bool createVirtualPair()
        {
            if (portsCreated)
                return true;


            // Empty names mean no free pair was found.
            if(myPortName.Equals("") || theirPortName.Equals(""))
            {
                return false; 
            }

            if(CreatePair(myPortName, theirPortName))
            {
                portsCreated = true;
            }
            else
            {
                portsCreated = false;
            }

            return portsCreated;

        }

        public void deleteVirtualPair()
        {
            // Only the first port name is passed, and the flag stays set if deletion fails.
            if(DeletePair(myPortName))
            {
                portsCreated = false;
            }


        }
        #endregion

    }
}
