/*
 * Keeps the set of active communication types as bits of one static byte shared by the whole
 * process; each instance only carries its own port name and type, which the mask never reads.
 */
namespace SollaBex
{
    public class Communication
    {
        public string Port { get; set; }
        public CommunicationType Type { get; set; }
        public static byte Communications { get; set; }

        static Communication()
        {
            Communications = 0;
        }

        public void SetCommunication(CommunicationType type, string port)
        {
            Type = type;
            Port = port;
        }

        public static void Add(CommunicationType communication) => Add((byte)communication);
        public static void Add(byte communication) => Communications |= communication;
        public static void Remove(CommunicationType communication) => Remove((byte)communication);
        /// <summary>
        /// The complement clears just the given bits: with a mask of 3, Remove(1) leaves 2, and
        /// IsConnected(1) then returns false.
        /// </summary>
        public static void Remove(byte communication) => Communications &= (byte)~communication;
        public static bool IsConnected(CommunicationType communication) => IsConnected((byte)communication);
        public static bool IsConnected(byte communication) => (Communications & communication) != 0;
        public static bool IsAnyConnected() => Communications != 0;

        /// <summary>
        /// Clears the shared mask, so it resets the state for every caller, not just this instance.
        /// </summary>
        public void Reset() => Communications = 0;
    }
}
