/*
 * Drives BleManager and the older BLE_manager with hand-built BGAPI packets and checks the events
 * they raise. Most tests push bytes one at a time into BleDongle.Parse through Feed, so no port is
 * needed. The two read-failure tests instead go through a real SerialPort on a Pty. There Receive
 * runs the port handler on its own thread and closes any "Attention" box it shows. Field and
 * Array8 build the length-prefixed pieces of advertising data and PS key values. DumpBondedPeer is
 * fed before any attribute value that a test expects to become a value.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SollaBex;
using Xunit;

namespace SollaBex.Tests
{
    /// <summary>
    /// The dongle's bytes are fed to BleDongle.Parse, as BlePortDataReceived does: Mono raises no
    /// DataReceived.
    /// </summary>
    public class BleManagerTests
    {
        /// <summary>
        /// The six-byte peer address put into scan, PS key and connection payloads; tests compare
        /// the reported address with it.
        /// </summary>
        static readonly byte[] Sender = { 1, 2, 3, 4, 5, 6 };

        /// <summary>
        /// Each manager gets BleInitialize before any packet is fed to it.
        /// </summary>
        static BleManager NewManager()
        {
            var manager = new BleManager();
            manager.BleInitialize();
            return manager;
        }

        /// <summary>
        /// The packet goes in one byte at a time, so the parser has to gather a whole message
        /// across calls before acting on it.
        /// </summary>
        static void Feed(BleManager manager, bool isEvent, byte cls, byte id, params byte[] payload)
        {
            foreach (var b in FakeDongle.Packet(isEvent, cls, id, payload)) manager.BleDongle.Parse(b);
        }

        /// <summary>
        /// One advertising field: a length byte that counts the type byte and the value, then the
        /// type, then the value; Field(0x09, "TDT 1") gives 6, 0x09, then the five letters.
        /// </summary>
        static byte[] Field(byte type, params byte[] value) => new[] { (byte)(value.Length + 1), type }.Concat(value).ToArray();

        /// <summary>
        /// Feeds one scan event (class 6, id 0) from Sender whose data is the fields joined, and
        /// returns what MetrologyServiceFound reported, or null if it did not fire.
        /// </summary>
        static BtAddressToConnect Scan(params byte[][] fields)
        {
            var manager = NewManager();
            BtAddressToConnect found = null;
            manager.MetrologyServiceFound += (s, e) => found = e;
            var data = fields.SelectMany(f => f).ToArray();
            Feed(manager, true, 6, 0, new byte[] { 0xc0, 0x00 }.Concat(Sender).Concat(new byte[] { 1, 0xff }).Concat(FakeDongle.Array8(data)).ToArray());
            return found;
        }

        [Fact]
        public void ScanResponsesOfMetrologyInstrumentsAreReported()
        {
            var name = Field(0x09, Encoding.ASCII.GetBytes("TDT 1"));

            // Reported when a 128-bit UUID field holds MetrologyService, with the name taken from
            // the 0x09 field.
            var four = Scan(Field(0x01, 0x06), Field(0x07, FakeDongle.MetrologyService), name);
            Assert.Equal(Sender, four.BtConnectableAddress);
            Assert.Equal("TDT 1", four.DevName);

            // Also reported from a 0x16 field whose value starts 0x00, 0x50, the same as bytes 12
            // and 13 of MetrologyService.
            var five = Scan(Field(0x01, 0x05), Field(0x16, 0x00, 0x50, 0x01), name);
            Assert.Equal(Sender, five.BtConnectableAddress);
            Assert.Equal("TDT 1", five.DevName);

            // Without a name field the name is "Unknown"; a 0x16 field holding only 0x00 is not
            // reported.
            Assert.Equal("Unknown", Scan(Field(0x16, 0x00, 0x50)).DevName);
            Assert.Null(Scan(Field(0x16, 0x00)));

            // A UUID differing from MetrologyService only in byte 12 is not reported, and neither
            // is a 0x16 field starting 0x0f, 0x18.
            var otherUuid = (byte[])FakeDongle.MetrologyService.Clone();
            otherUuid[12] = 0x01;
            Assert.Null(Scan(Field(0x01, 0x06), Field(0x07, otherUuid), name));
            Assert.Null(Scan(Field(0x16, 0x0f, 0x18)));
        }

        /// <summary>
        /// Feeds a PS key event (class 1, id 0): the key's two bytes in the machine's byte order,
        /// little-endian on x86, then the value with its length byte.
        /// </summary>
        static void PsKey(BleManager manager, ushort key, params byte[] value)
        {
            Feed(manager, true, 1, 0, BitConverter.GetBytes(key).Concat(FakeDongle.Array8(value)).ToArray());
        }

        // A bonded peer and the five attribute handles, as the dongle dumps them.
        static void DumpBondedPeer(BleManager manager)
        {
            PsKey(manager, 0x8082, Sender);
            PsKey(manager, 0x8006, 0x20, 0x00);
            PsKey(manager, 0x8007, 0x10, 0x00);
            PsKey(manager, 0x8008, 0x30, 0x00);
            PsKey(manager, 0x8009, 0x21, 0x00);
            PsKey(manager, 0x800A, 0x11, 0x00);
            PsKey(manager, 0xFFFF);
        }

        [Fact]
        public void PsDumpEndRaisesConfigureDongleFinished()
        {
            var manager = NewManager();
            var finished = 0;
            manager.ConfigureDongleFinished += (s, e) => finished++;

            PsKey(manager, 0x8082, Sender);
            PsKey(manager, 0x8006, 0x20, 0x00);
            Assert.Equal(0, finished);
            // Only the 0xFFFF key ends the dump; the keys before it raise nothing.
            PsKey(manager, 0xFFFF);
            Assert.Equal(1, finished);
        }

        [Fact]
        public void AttributeValuesMakeOneValueAtCarriageReturn()
        {
            var manager = NewManager();
            DumpBondedPeer(manager);
            var values = new List<string>();
            manager.NewValue += (s, e) => values.Add(e.InstrumentValue);

            // An attribute value event (class 4, id 5) for handle 0x0010 whose text has no
            // carriage return yet is held, not reported.
            Feed(manager, true, 4, 5, new byte[] { 0, 0x10, 0x00, 1 }.Concat(FakeDongle.Array8(Encoding.ASCII.GetBytes("12.5"))).ToArray());
            Assert.Empty(values);
            // A one-byte value "\r" completes it, and the reported text is the joined parts with
            // the carriage return kept.
            Feed(manager, true, 4, 5, new byte[] { 0, 0x10, 0x00, 1, 1, (byte)'\r' });
            Assert.Equal(new[] { "12.5\r" }, values);

            // The instrument's echo of the notify CCC is an acknowledgement, not a value.
            Feed(manager, true, 4, 5, new byte[] { 0, 0x21, 0x00, 1, 3, 1, 0, (byte)'\r' });
            Assert.Single(values);
        }

        /// <summary>
        /// The dongle sends a packet on the port, then the port's handler runs on a thread of its
        /// own, as the port's event would; an error box that it shows is closed, as a user would.
        /// </summary>
        static bool Receive(SerialDataReceivedEventHandler read, Pty dongle, byte[] packet)
        {
            // The pause lets the bytes reach the port's side before the handler reads them.
            dongle.Write(packet);
            Thread.Sleep(50);
            var reader = new Thread(() => read(null, null));
            reader.Start();
            // Waits up to about five seconds (100 rounds of 50 ms); BeginInvoke makes Close run on
            // the thread that owns the box.
            for (var i = 0; i < 100 && reader.IsAlive; i++)
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Attention");
                if (box != null && box.IsHandleCreated) box.BeginInvoke(new Action(box.Close));
                Thread.Sleep(50);
            }
            // False means the handler was still running, for example held by a box that never
            // closed.
            return !reader.IsAlive;
        }

        [Fact]
        public void AReadWhoseParsingFailsLeavesTheNextReadsWorking()
        {
            using (var dongle = new Pty())
            using (var port = new SerialPort(dongle.Name, 115200))
            {
                port.Open();
                var manager = NewManager();
                manager.SetPort(port);
                DumpBondedPeer(manager);
                var values = new List<string>();
                manager.NewValue += (s, e) =>
                {
                    values.Add(e.InstrumentValue);
                    // Only the first value throws, so the second read shows whether the failure
                    // left the manager reading.
                    if (values.Count == 1) throw new InvalidOperationException();
                };

                foreach (var text in new[] { "1\r", "2\r" })
                {
                    var value = new byte[] { 0, 0x10, 0x00, 1 }.Concat(FakeDongle.Array8(Encoding.ASCII.GetBytes(text))).ToArray();
                    Assert.True(Receive(manager.BlePortDataReceived, dongle, FakeDongle.Packet(true, 4, 5, value)));
                }
                Assert.Equal(new[] { "1\r", "2\r" }, values);
            }
        }

        [Fact]
        public void TheOlderManagerShowsAFailedParsingAndGoesOnReading()
        {
            using (var dongle = new Pty())
            using (var port = new SerialPort(dongle.Name, 115200))
            {
                port.Open();
                var manager = new BLE_manager();
                manager.defineSerialPort(port);
                var hellos = 0;
                // The first hello response throws inside the handler; the second must still be
                // parsed and counted.
                manager.BLEdongle.BLEResponseSystemHello += (s, e) => { if (++hellos == 1) throw new InvalidOperationException(); };

                // Packet(false, 0, 1) is a response with an empty payload: the four bytes 0, 0, 0,
                // 1.
                Assert.True(Receive(manager.BLEPort_DataReceived, dongle, FakeDongle.Packet(false, 0, 1)));
                Assert.True(Receive(manager.BLEPort_DataReceived, dongle, FakeDongle.Packet(false, 0, 1)));
                Assert.Equal(2, hellos);
            }
        }

        [Fact]
        public void IdentifyingEndsAtTheResponseTimeoutWhenTheAttributesAreNeverSetUp()
        {
            // No dongle answers, so BleIdentifyTdt can only end through its own response timeout;
            // Join gives up after ten seconds and the test fails.
            var identify = new Thread(NewManager().BleIdentifyTdt);
            identify.Start();
            Assert.True(identify.Join(10000));
        }

        static bool FirmwareOk(ushort major, ushort minor, ushort build)
        {
            var manager = NewManager();
            // A class 0, id 8 response: major, minor, 0, build and 6 as 16-bit numbers in the
            // machine's byte order, then bytes 1 and 3, the layout FakeDongle uses for 1.7.0.
            var payload = new[] { major, minor, (ushort)0, build, (ushort)6 }.SelectMany(BitConverter.GetBytes).Concat(new byte[] { 1, 3 }).ToArray();
            Feed(manager, false, 0, 8, payload);
            return manager.IsFirmwareOK();
        }

        [Fact]
        public void GetInfoChecksTheFirmwareVersion()
        {
            // Of the cases checked only 1.4 with build 3 passes; 1.3 with build 122, 0.7 with
            // build 122 and 1.7 with build 2 all fail.
            Assert.True(FirmwareOk(1, 4, 3));
            Assert.False(FirmwareOk(1, 3, 122));
            Assert.False(FirmwareOk(0, 7, 122));
            Assert.False(FirmwareOk(1, 7, 2));
        }

        [Fact]
        public void CompletedConnectionWithoutBondIsANewInstrument()
        {
            var manager = NewManager();
            var connected = 0;
            var bonds = new List<bool>();
            manager.NewInstrumentConnected += (s, e) => connected++;
            manager.BondsUpdate += bonds.Add;

            // A connection event (class 3, id 0) from Sender; its second and last bytes differ
            // from those FakeDongle sends after command 5.0, after which the window counts the
            // module as bonded.
            Feed(manager, true, 3, 0, new byte[] { 0, 0x05 }.Concat(Sender).Concat(new byte[] { 1, 0x20, 0, 0x64, 0, 0, 0, 0xff }).ToArray());

            // One new instrument is reported, and exactly one BondsUpdate, carrying false.
            Assert.Equal(1, connected);
            Assert.Equal(new[] { false }, bonds);
        }
    }
}
