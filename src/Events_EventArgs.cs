using System;

namespace SollaBex {
    /// <summary>
    /// Carries one reading as text, unparsed, from the instrument.
    /// </summary>
    public class newValueEventArgs : EventArgs {
        public string instrumentValue { get; set; }
    }
    public class BT_addressToConnect : EventArgs {
        /// <summary>
        /// Raw address bytes; the array reference is shared, not copied.
        /// </summary>
        public byte[] BT_ConnectableAddress { get; set; }
    }
}
