namespace SollaBex
{
    /// <summary>
    /// Advertising layout of the instrument found by the scan: 4.x carries the 128-bit metrology
    /// UUID, 5.x carries service data 0x5000.
    /// </summary>
    internal enum BluetoothVersion
    {
        Undefined,
        Four,
        Five
    }

    /// <summary>
    /// Advertising flags byte of a 5.x instrument: not discoverable (0x04) keeps a bond, limited
    /// discoverable (0x05) waits to pair.
    /// </summary>
    internal enum PairingMode : byte
    {
        Undefined = 0,
        Bonded = 0x04,
        Unbonded = 0x05
    }
}
