namespace SollaBex
{
    /// <summary>
    /// Link type of a device or of the current mode. Communication uses the values as bit masks,
    /// so each one is a distinct bit; Settings.LastMode stores it as a byte.
    /// </summary>
    public enum CommunicationType : byte
    {
        Unknown = 0,
        USB = 1,
        RS = 2,
        BT = 4
    }
}
