namespace SollaBex
{
    /// <summary>
    /// ok is pinned to 0. Each other value names a kind of version check.
    /// </summary>
    internal enum fwVersion
    {
        ok=0,
        firmware,
        patch,
        protocol,
        hardware,
        linklayer, 
        build,
        undefined 
    }
}
