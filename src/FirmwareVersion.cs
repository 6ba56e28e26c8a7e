namespace SollaBex
{
    /// <summary>
    /// Ok is pinned to 0. Each other value names a kind of version check.
    /// </summary>
    internal enum FirmwareVersion
    {
        Ok = 0,
        Firmware,
        Patch,
        Protocol,
        Hardware,
        LinkLayer,
        Build,
        Undefined
    }
}
