namespace SollaBex
{
    /// <summary>
    /// One persistent-store key read from the BLE dongle.
    /// </summary>
    internal class PsKey
    {
        public ushort Key { get; set; }
        public byte[] Value { get; set; }
    }

    /// <summary>
    /// A bonded instrument recorded in the dongle.
    /// </summary>
    internal class PeerMetrologyDevice
    {
        public byte[] MacAddress { get; set; }
        public string DeviceName { get; set; }
        public string FriendlyName { get; set; }
    }
}
