/*
 * Plays the dongle side of the BGAPI exchange on a Pty for the window tests. A background thread
 * splits what the program writes into packets, records each as "class.id" and answers it. Each
 * answer is a response, followed for some commands by events that lead the program through
 * scanning, connecting, attribute discovery, remote requests and bonding. Every message goes out
 * through Send, which then calls BlePortDataReceived, so the program's handler runs on whichever
 * thread sent the message. Dispose stops and joins the reading thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace SollaBex.Tests
{
    /// <summary>
    /// Answers the program's BGAPI commands on a pty as a BLED112 dongle with one 4.x metrology
    /// instrument in range would. Mono raises no DataReceived, so after each answer it calls the
    /// handler that BleManager wires to that event.
    /// </summary>
    sealed class FakeDongle : IDisposable
    {
        /// <summary>
        /// The metrology service's 128-bit UUID as it appears in advertising data; Uuid128 swaps
        /// its byte 12 to make the other UUIDs the dongle reports.
        /// </summary>
        internal static readonly byte[] MetrologyService = { 0x40, 0x28, 0x05, 0x30, 0xae, 0x7d, 0x33, 0x4c, 0x0e, 0x6d, 0xaf, 0xca, 0x00, 0x50, 0xb2, 0xc1 };
        /// <summary>
        /// Attribute handles the program gets values on: the window test sends a measurement on
        /// DataSend, and the ID and MAC replies come on RemoteResponse.
        /// </summary>
        public const ushort DataSend = 0x11, RemoteResponse = 0x16;

        readonly Pty pty;
        /// <summary>
        /// Called at each Send rather than stored, so it finds the BleManager the window creates
        /// after this dongle.
        /// </summary>
        readonly Func<BleManager> manager;
        /// <summary>
        /// Bytes read but not yet made into a whole packet; only the reading thread touches it.
        /// </summary>
        readonly List<byte> received = new List<byte>();
        readonly Thread thread;
        volatile bool stop;

        public FakeDongle(Pty pty, Func<BleManager> manager)
        {
            this.pty = pty;
            this.manager = manager;
            thread = new Thread(Run) { IsBackground = true };
            thread.Start();
        }

        /// <summary>Every command received, as "class.id".</summary>
        public List<string> Commands { get; } = new List<string>();

        public string InstrumentId { get; set; } = "TDT-42";

        void Run()
        {
            while (!stop)
            {
                // Waits up to 100 ms for at least one byte, so the loop checks stop about ten
                // times a second.
                received.AddRange(pty.ReadBytes(1, 100));
                // A packet is four header bytes plus the length in byte 1; a partial packet stays
                // in received for the next read.
                while (received.Count >= 4 && received.Count >= 4 + received[1])
                {
                    var packet = received.Take(4 + received[1]).ToArray();
                    received.RemoveRange(0, packet.Length);
                    lock (Commands) Commands.Add(packet[2] + "." + packet[3]);
                    // Answering on this thread means the next packet is not read until the answer
                    // and all its events have gone out.
                    Answer(packet[2], packet[3], packet.Skip(4).ToArray());
                }
            }
        }

        /// <summary>Sends one BGAPI message to the program and lets BleManager read it.</summary>
        public void Send(bool isEvent, byte cls, byte id, params byte[] payload)
        {
            // The pause lets the bytes reach the port before the handler reads them; the handler
            // then runs on the calling thread.
            pty.Write(Packet(isEvent, cls, id, payload));
            Thread.Sleep(50);
            manager().BlePortDataReceived(null, null);
        }

        /// <summary>A BGAPI message: the four header bytes, then the payload.</summary>
        internal static byte[] Packet(bool isEvent, byte cls, byte id, params byte[] payload) =>
            new byte[] { (byte)((isEvent ? 0x80 : 0) | (payload.Length >> 8)), (byte)payload.Length, cls, id }.Concat(payload).ToArray();

        /// <summary>
        /// The pause and Send add up to about 350 ms per event, so the five-entry attribute list
        /// after 4.3 takes about two seconds.
        /// </summary>
        void Event(byte cls, byte id, params byte[] payload)
        {
            // Events follow the response later, once the program has taken its next state.
            Thread.Sleep(300);
            Send(true, cls, id, payload);
        }

        /// <summary>
        /// Each value as two bytes in the machine's byte order; U16(0x10, 0x30) gives 0x10, 0,
        /// 0x30, 0 on x86.
        /// </summary>
        static byte[] U16(params ushort[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>
        /// A value with its length byte first; a 4-byte value becomes five bytes.
        /// </summary>
        internal static byte[] Array8(byte[] value) => new[] { (byte)value.Length }.Concat(value).ToArray();

        static byte[] Uuid16(ushort uuid) => Array8(U16(uuid));

        /// <summary>
        /// MetrologyService with byte 12 replaced; Uuid128(0x00) is the service UUID itself, since
        /// its byte 12 is already 0x00.
        /// </summary>
        static byte[] Uuid128(byte shortId) => Array8(MetrologyService.Select((b, i) => i == 12 ? shortId : b).ToArray());

        /// <summary>
        /// ISO-8859-1 maps each character to the byte of the same value, so the MAC reply's bytes
        /// above 0x7F arrive unchanged, which ASCII encoding would not keep.
        /// </summary>
        public void AttributeValue(ushort handle, string text) =>
            Send(true, 4, 5, new byte[] { 0 }.Concat(U16(handle)).Concat(new byte[] { 1 }).Concat(Array8(Encoding.GetEncoding("ISO-8859-1").GetBytes(text))).ToArray());

        void Answer(byte cls, byte id, byte[] parameters)
        {
            var command = cls + "." + id;
            switch (command)
            {
                // These commands get a response with no payload; any command not listed gets three
                // zero bytes.
                case "0.1": case "1.1": case "5.1": case "5.3": Send(false, cls, id); break;
                case "0.2": Send(false, 0, 2, 1, 2, 3, 4, 5, 6); break;
                // Version 1.7.0 with build 147, which the window test expects to see shown as
                // "1.7.0".
                case "0.8": Send(false, 0, 8, U16(1, 7, 0, 147, 6).Concat(new byte[] { 1, 3 }).ToArray()); break;
                case "5.5": Send(false, 5, 5, 0); break;
                default: Send(false, cls, id, 0, 0, 0); break;
            }

            // The events that follow the command.
            switch (command)
            {
                case "1.1":
                    Event(1, 0, 0xff, 0xff, 0);
                    break;
                case "6.2":
                    var name = Encoding.ASCII.GetBytes("TDT 1");
                    // A flags field 2, 1, 6, then a 17-byte field of type 7 holding the UUID, then
                    // the name field; the event below sends it from address 1 to 6.
                    var data = new byte[] { 2, 1, 6, 17, 7 }.Concat(MetrologyService).Concat(new[] { (byte)(name.Length + 1), (byte)9 }).Concat(name).ToArray();
                    Event(6, 0, new byte[] { 0xc0, 0, 1, 2, 3, 4, 5, 6, 1, 0xff }.Concat(Array8(data)).ToArray());
                    break;
                case "6.3":
                    // This connection event and the one after 5.0 differ in their second and last
                    // bytes; the window counts the module as bonded only after the 5.0 one.
                    Event(3, 0, new byte[] { 0, 0x05, 1, 2, 3, 4, 5, 6, 1, 0x20, 0, 0x64, 0, 0, 0, 0xff });
                    break;
                case "5.0":
                    Event(3, 0, new byte[] { 0, 0x03, 1, 2, 3, 4, 5, 6, 1, 0x20, 0, 0x64, 0, 0, 0, 0 });
                    break;
                case "4.1":
                    // One group from handle 0x10 to 0x30 with the metrology UUID, then a 4.1
                    // event, which also closes the 4.3 list below.
                    Event(4, 2, new byte[] { 0 }.Concat(U16(0x10, 0x30)).Concat(Uuid128(0x00)).ToArray());
                    Event(4, 1, new byte[] { 0, 0, 0, 0, 0 });
                    break;
                case "4.3":
                    // DataSend and RemoteResponse are each followed by an entry with 0x2902, the
                    // standard client characteristic configuration UUID, and handle 0x14 sits
                    // between them.
                    Event(4, 4, new byte[] { 0 }.Concat(U16(DataSend)).Concat(Uuid128(0x10)).ToArray());
                    Event(4, 4, new byte[] { 0 }.Concat(U16(0x12)).Concat(Uuid16(0x2902)).ToArray());
                    Event(4, 4, new byte[] { 0 }.Concat(U16(0x14)).Concat(Uuid128(0x12)).ToArray());
                    Event(4, 4, new byte[] { 0 }.Concat(U16(RemoteResponse)).Concat(Uuid128(0x13)).ToArray());
                    Event(4, 4, new byte[] { 0 }.Concat(U16(0x17)).Concat(Uuid16(0x2902)).ToArray());
                    Event(4, 1, new byte[] { 0, 0, 0, 0, 0 });
                    break;
                case "4.6":
                    // The text after the first four parameter bytes; only "ID?\r" and "MAC\r" get
                    // a reply, on the RemoteResponse handle.
                    var request = Encoding.ASCII.GetString(parameters.Skip(4).ToArray());
                    if (request == "ID?\r") AttributeValue(RemoteResponse, InstrumentId + "\r");
                    if (request == "MAC\r") AttributeValue(RemoteResponse, "\x00\x07\x80\xc1\x5d\x6e\r");
                    break;
                case "3.0":
                    Event(3, 4, 0, 0, 0);
                    break;
            }
        }

        /// <summary>
        /// The thread sees stop after at most one 100 ms read plus any answer it is still sending,
        /// so Join can wait that long.
        /// </summary>
        public void Dispose()
        {
            stop = true;
            thread.Join();
        }
    }
}
