/*
 * Enums for the active communication link and which device kinds are plugged in.
 */
namespace SollaBex
{
    
    internal enum currentCommunicationMode
    {
       USB,
       RS,
       BLE,
       none
    }

    internal enum devicesPlugged
    {
        USB,
        BLE,
        both,
        none
    }
}
