/*
 * Records which of three devices are plugged in and each one's port name, as a value that can be
 * asked whether anything is plugged and cleared again.
 */
using System;
using System.Windows.Forms;

namespace SollaBex {
    public struct USBdevicesPlugged {
        public Boolean isE1plugged;
        public Boolean isE3plugged;
        public Boolean isBLED112plugged;

        public String E1_portName;
        public String E3_portName;
        public String BLED112_portName;

        /// <summary>
        /// Only the three flags are checked, so a port name left set does not count as plugged.
        /// </summary>
        public Boolean isAnyDevicePlugged() {
            return (isE1plugged || isE3plugged || isBLED112plugged);
        }

        /// <summary>
        /// A default struct value skips this constructor and leaves port names null, not empty.
        /// </summary>
        public USBdevicesPlugged(Boolean E1_plugged = false, Boolean E3_plugged = false, Boolean BLED112_plugged = false, String E1_port = "", String E3_port = "", String BLED112_port = "") {
            this.isE1plugged = E1_plugged;
            this.isE3plugged = E3_plugged;
            this.isBLED112plugged = BLED112_plugged;
            this.E1_portName = E1_port;
            this.E3_portName = E3_port;
            this.BLED112_portName = BLED112_port;
        }

        /// <summary>
        /// As a struct, calling this on a copy leaves the original unchanged.
        /// </summary>
        public void reset() {
            isE1plugged = false;
            isE3plugged = false;
            isBLED112plugged = false;

            E1_portName = "";
            E3_portName = "";
            BLED112_portName = "";
        }

    }
}
