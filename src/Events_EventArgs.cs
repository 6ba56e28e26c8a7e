using System;

namespace SollaBex {
    /// <summary>
    /// Carries one reading as text, unparsed, from the instrument.
    /// </summary>
    public class NewValueEventArgs : EventArgs {
        public string InstrumentValue { get; set; }
    }
    public class BtAddressToConnect : EventArgs {
        /// <summary>
        /// Raw address bytes; the array reference is shared, not copied.
        /// </summary>
        public byte[] BtConnectableAddress { get; set; }
        /// <summary>
        /// Name the instrument advertises, or "Unknown".
        /// </summary>
        public string DevName { get; set; }
    }
}
