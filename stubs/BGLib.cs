// Stand-in for Bluegiga's BGLib (BGAPI over the BLED112 serial port), written for this project
// from the BLE112 BGAPI protocol. It holds only the members BleManager and BLE_manager call:
// the command builders they send, SendCommand, and Parse, which decodes the responses and
// events they subscribe to.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Rsp = Bluegiga.BLE.Responses;
using Evt = Bluegiga.BLE.Events;

namespace Bluegiga
{
    public class BGLib
    {
        // Class ids of the BGAPI messages used here.
        private const byte SYSTEM = 0, FLASH = 1, ATTRIBUTES = 2, CONNECTION = 3, ATTCLIENT = 4, SM = 5, GAP = 6;

        public event EventHandler<Rsp.System.HelloEventArgs> BLEResponseSystemHello;
        public event EventHandler<Rsp.System.AddressGetEventArgs> BLEResponseSystemAddressGet;
        public event EventHandler<Rsp.System.GetInfoEventArgs> BLEResponseSystemGetInfo;
        public event EventHandler<Rsp.System.WhitelistAppendEventArgs> BLEResponseSystemWhitelistAppend;
        public event EventHandler<Rsp.System.WhitelistRemoveEventArgs> BLEResponseSystemWhitelistRemove;
        public event EventHandler<Rsp.Flash.PSDefragEventArgs> BLEResponseFlashPSDefrag;
        public event EventHandler<Rsp.Flash.PSDumpEventArgs> BLEResponseFlashPSDump;
        public event EventHandler<Rsp.Flash.PSEraseAllEventArgs> BLEResponseFlashPSEraseAll;
        public event EventHandler<Rsp.Flash.PSSaveEventArgs> BLEResponseFlashPSSave;
        public event EventHandler<Rsp.Flash.PSLoadEventArgs> BLEResponseFlashPSLoad;
        public event EventHandler<Rsp.Flash.PSEraseEventArgs> BLEResponseFlashPSErase;
        public event EventHandler<Rsp.Flash.ErasePageEventArgs> BLEResponseFlashErasePage;
        public event EventHandler<Rsp.Attributes.ReadEventArgs> BLEResponseAttributesRead;
        public event EventHandler<Rsp.Connection.DisconnectEventArgs> BLEResponseConnectionDisconnect;
        public event EventHandler<Rsp.ATTClient.ReadByGroupTypeEventArgs> BLEResponseATTClientReadByGroupType;
        public event EventHandler<Rsp.ATTClient.FindInformationEventArgs> BLEResponseATTClientFindInformation;
        public event EventHandler<Rsp.ATTClient.ReadByHandleEventArgs> BLEResponseATTClientReadByHandle;
        public event EventHandler<Rsp.ATTClient.AttributeWriteEventArgs> BLEResponseATTClientAttributeWrite;
        public event EventHandler<Rsp.ATTClient.WriteCommandEventArgs> BLEResponseATTClientWriteCommand;
        public event EventHandler<Rsp.SM.EncryptStartEventArgs> BLEResponseSMEncryptStart;
        public event EventHandler<Rsp.SM.SetBondableModeEventArgs> BLEResponseSMSetBondableMode;
        public event EventHandler<Rsp.SM.DeleteBondingEventArgs> BLEResponseSMDeleteBonding;
        public event EventHandler<Rsp.SM.SetParametersEventArgs> BLEResponseSMSetParameters;
        public event EventHandler<Rsp.SM.GetBondsEventArgs> BLEResponseSMGetBonds;
        public event EventHandler<Rsp.SM.WhitelistBondsEventArgs> BLEResponseSMWhitelistBonds;
        public event EventHandler<Rsp.GAP.SetModeEventArgs> BLEResponseGAPSetMode;
        public event EventHandler<Rsp.GAP.DiscoverEventArgs> BLEResponseGAPDiscover;
        public event EventHandler<Rsp.GAP.ConnectDirectEventArgs> BLEResponseGAPConnectDirect;
        public event EventHandler<Rsp.GAP.EndProcedureEventArgs> BLEResponseGAPEndProcedure;
        public event EventHandler<Rsp.GAP.ConnectSelectiveEventArgs> BLEResponseGAPConnectSelective;
        public event EventHandler<Rsp.GAP.SetFilteringEventArgs> BLEResponseGAPSetFiltering;
        public event EventHandler<Rsp.GAP.SetScanParametersEventArgs> BLEResponseGAPSetScanParameters;

        public event EventHandler<Evt.Flash.PSKeyEventArgs> BLEEventFlashPSKey;
        public event EventHandler<Evt.Connection.StatusEventArgs> BLEEventConnectionStatus;
        public event EventHandler<Evt.Connection.DisconnectedEventArgs> BLEEventConnectionDisconnected;
        public event EventHandler<Evt.ATTClient.ProcedureCompletedEventArgs> BLEEventATTClientProcedureCompleted;
        public event EventHandler<Evt.ATTClient.GroupFoundEventArgs> BLEEventATTClientGroupFound;
        public event EventHandler<Evt.ATTClient.FindInformationFoundEventArgs> BLEEventATTClientFindInformationFound;
        public event EventHandler<Evt.ATTClient.AttributeValueEventArgs> BLEEventATTClientAttributeValue;
        public event EventHandler<Evt.SM.BondingFailEventArgs> BLEEventSMBondingFail;
        public event EventHandler<Evt.SM.BondStatusEventArgs> BLEEventSMBondStatus;
        public event EventHandler<Evt.GAP.ScanResponseEventArgs> BLEEventGAPScanResponse;

        // Packet being gathered by Parse, and the read position in a complete payload.
        private readonly byte[] packet = new byte[4 + 2047];
        private int received;
        private int readPos;

        public byte[] BLECommandSystemHello() { return Command(SYSTEM, 1); }
        public byte[] BLECommandSystemAddressGet() { return Command(SYSTEM, 2); }
        public byte[] BLECommandSystemGetInfo() { return Command(SYSTEM, 8); }

        public byte[] BLECommandFlashPSDump() { return Command(FLASH, 1); }
        public byte[] BLECommandFlashPSSave(ushort key, byte[] value) { return Command(FLASH, 3, U16(key), UInt8Array(value)); }
        public byte[] BLECommandFlashPSErase(ushort key) { return Command(FLASH, 5, U16(key)); }

        public byte[] BLECommandAttributesRead(ushort handle, ushort offset) { return Command(ATTRIBUTES, 1, U16(handle), U16(offset)); }

        public byte[] BLECommandConnectionDisconnect(byte connection) { return Command(CONNECTION, 0, U8(connection)); }

        public byte[] BLECommandConnectionUpdate(byte connection, ushort interval_min, ushort interval_max, ushort latency, ushort timeout)
        {
            return Command(CONNECTION, 2, U8(connection), U16(interval_min), U16(interval_max), U16(latency), U16(timeout));
        }

        public byte[] BLECommandATTClientReadByGroupType(byte connection, ushort start, ushort end, byte[] uuid)
        {
            return Command(ATTCLIENT, 1, U8(connection), U16(start), U16(end), UInt8Array(uuid));
        }

        public byte[] BLECommandATTClientFindInformation(byte connection, ushort start, ushort end)
        {
            return Command(ATTCLIENT, 3, U8(connection), U16(start), U16(end));
        }

        public byte[] BLECommandATTClientAttributeWrite(byte connection, ushort atthandle, byte[] data)
        {
            return Command(ATTCLIENT, 5, U8(connection), U16(atthandle), UInt8Array(data));
        }

        public byte[] BLECommandATTClientWriteCommand(byte connection, ushort atthandle, byte[] data)
        {
            return Command(ATTCLIENT, 6, U8(connection), U16(atthandle), UInt8Array(data));
        }

        public byte[] BLECommandSMEncryptStart(byte handle, byte bonding) { return Command(SM, 0, U8(handle), U8(bonding)); }
        public byte[] BLECommandSMSetBondableMode(byte bondable) { return Command(SM, 1, U8(bondable)); }
        public byte[] BLECommandSMDeleteBonding(byte handle) { return Command(SM, 2, U8(handle)); }

        public byte[] BLECommandSMSetParameters(byte mitm, byte min_key_size, byte io_capabilities)
        {
            return Command(SM, 3, U8(mitm), U8(min_key_size), U8(io_capabilities));
        }

        public byte[] BLECommandSMGetBonds() { return Command(SM, 5); }

        public byte[] BLECommandGAPSetMode(byte discover, byte connect) { return Command(GAP, 1, U8(discover), U8(connect)); }
        public byte[] BLECommandGAPDiscover(byte mode) { return Command(GAP, 2, U8(mode)); }

        public byte[] BLECommandGAPConnectDirect(byte[] address, byte addr_type, ushort conn_interval_min, ushort conn_interval_max, ushort timeout, ushort latency)
        {
            return Command(GAP, 3, Address(address), U8(addr_type), U16(conn_interval_min), U16(conn_interval_max), U16(timeout), U16(latency));
        }

        public byte[] BLECommandGAPEndProcedure() { return Command(GAP, 4); }

        public byte[] BLECommandGAPConnectSelective(ushort conn_interval_min, ushort conn_interval_max, ushort timeout, ushort latency)
        {
            return Command(GAP, 5, U16(conn_interval_min), U16(conn_interval_max), U16(timeout), U16(latency));
        }

        public byte[] BLECommandGAPSetFiltering(byte scan_policy, byte adv_policy, byte scan_duplicate_filtering)
        {
            return Command(GAP, 6, U8(scan_policy), U8(adv_policy), U8(scan_duplicate_filtering));
        }

        public byte[] BLECommandGAPSetScanParameters(ushort scan_interval, ushort scan_window, byte active)
        {
            return Command(GAP, 7, U16(scan_interval), U16(scan_window), U8(active));
        }

        /// <summary>
        /// Writes a packet built by one of the BLECommand methods to the dongle's port.
        /// </summary>
        public int SendCommand(SerialPort port, byte[] cmd)
        {
            // This stub always writes only the command bytes, while BGLib in packet mode, set with
            // SetPacketMode, first writes one byte giving the command's length; a dongle that
            // expects packet mode would not be served here.
            port.Write(cmd, 0, cmd.Length);
            return 0;
        }

        /// <summary>
        /// Takes one received byte. When it completes a packet, the packet is decoded and the
        /// matching BLEResponse... or BLEEvent... event is raised.
        /// </summary>
        public void Parse(byte b)
        {
            // Byte 0 holds the message type (bit 7), the technology type (bits 6-3, 0 for
            // Bluetooth Smart) and the high bits of the length. Any other technology type cannot
            // start a packet, so the byte is dropped to find the next header.
            if (received == 0 && (b & 0x78) != 0)
            {
                // The dropped byte goes unreported here because Parse returns nothing, whereas
                // BGLib's Parse returns a status value that is nonzero for such a framing error.
                return;
            }
            packet[received++] = b;
            if (received < 4 || received < 4 + (((packet[0] & 0x07) << 8) | packet[1]))
            {
                return;
            }
            received = 0;
            readPos = 4;
            if ((packet[0] & 0x80) == 0)
            {
                Response(packet[2], packet[3]);
            }
            else
            {
                Event(packet[2], packet[3]);
            }
        }

        private void Response(byte cls, byte id)
        {
            switch ((cls << 8) | id)
            {
                case (SYSTEM << 8) | 1: Raise(BLEResponseSystemHello, new Rsp.System.HelloEventArgs()); break;
                case (SYSTEM << 8) | 2: Raise(BLEResponseSystemAddressGet, new Rsp.System.AddressGetEventArgs { address = ReadAddress() }); break;
                case (SYSTEM << 8) | 8:
                    Raise(BLEResponseSystemGetInfo, new Rsp.System.GetInfoEventArgs
                    {
                        major = ReadU16(), minor = ReadU16(), patch = ReadU16(), build = ReadU16(),
                        ll_version = ReadU16(), protocol_version = ReadU8(), hw = ReadU8()
                    });
                    break;
                case (SYSTEM << 8) | 10: Raise(BLEResponseSystemWhitelistAppend, new Rsp.System.WhitelistAppendEventArgs { result = ReadU16() }); break;
                case (SYSTEM << 8) | 11: Raise(BLEResponseSystemWhitelistRemove, new Rsp.System.WhitelistRemoveEventArgs { result = ReadU16() }); break;
                case (FLASH << 8) | 0: Raise(BLEResponseFlashPSDefrag, new Rsp.Flash.PSDefragEventArgs()); break;
                case (FLASH << 8) | 1: Raise(BLEResponseFlashPSDump, new Rsp.Flash.PSDumpEventArgs()); break;
                case (FLASH << 8) | 2: Raise(BLEResponseFlashPSEraseAll, new Rsp.Flash.PSEraseAllEventArgs()); break;
                case (FLASH << 8) | 3: Raise(BLEResponseFlashPSSave, new Rsp.Flash.PSSaveEventArgs { result = ReadU16() }); break;
                case (FLASH << 8) | 4: Raise(BLEResponseFlashPSLoad, new Rsp.Flash.PSLoadEventArgs { result = ReadU16(), value = ReadArray() }); break;
                case (FLASH << 8) | 5: Raise(BLEResponseFlashPSErase, new Rsp.Flash.PSEraseEventArgs()); break;
                case (FLASH << 8) | 6: Raise(BLEResponseFlashErasePage, new Rsp.Flash.ErasePageEventArgs { result = ReadU16() }); break;
                case (ATTRIBUTES << 8) | 1:
                    Raise(BLEResponseAttributesRead, new Rsp.Attributes.ReadEventArgs
                    {
                        handle = ReadU16(), offset = ReadU16(), result = ReadU16(), value = ReadArray()
                    });
                    break;
                case (CONNECTION << 8) | 0:
                    Raise(BLEResponseConnectionDisconnect, new Rsp.Connection.DisconnectEventArgs { connection = ReadU8(), result = ReadU16() });
                    break;
                case (ATTCLIENT << 8) | 1:
                    Raise(BLEResponseATTClientReadByGroupType, new Rsp.ATTClient.ReadByGroupTypeEventArgs { connection = ReadU8(), result = ReadU16() });
                    break;
                case (ATTCLIENT << 8) | 3:
                    Raise(BLEResponseATTClientFindInformation, new Rsp.ATTClient.FindInformationEventArgs { connection = ReadU8(), result = ReadU16() });
                    break;
                case (ATTCLIENT << 8) | 4:
                    Raise(BLEResponseATTClientReadByHandle, new Rsp.ATTClient.ReadByHandleEventArgs { connection = ReadU8(), result = ReadU16() });
                    break;
                case (ATTCLIENT << 8) | 5:
                    Raise(BLEResponseATTClientAttributeWrite, new Rsp.ATTClient.AttributeWriteEventArgs { connection = ReadU8(), result = ReadU16() });
                    break;
                case (ATTCLIENT << 8) | 6:
                    Raise(BLEResponseATTClientWriteCommand, new Rsp.ATTClient.WriteCommandEventArgs { connection = ReadU8(), result = ReadU16() });
                    break;
                case (SM << 8) | 0: Raise(BLEResponseSMEncryptStart, new Rsp.SM.EncryptStartEventArgs { handle = ReadU8(), result = ReadU16() }); break;
                case (SM << 8) | 1: Raise(BLEResponseSMSetBondableMode, new Rsp.SM.SetBondableModeEventArgs()); break;
                case (SM << 8) | 2: Raise(BLEResponseSMDeleteBonding, new Rsp.SM.DeleteBondingEventArgs { result = ReadU16() }); break;
                case (SM << 8) | 3: Raise(BLEResponseSMSetParameters, new Rsp.SM.SetParametersEventArgs()); break;
                case (SM << 8) | 5: Raise(BLEResponseSMGetBonds, new Rsp.SM.GetBondsEventArgs { bonds = ReadU8() }); break;
                case (SM << 8) | 7: Raise(BLEResponseSMWhitelistBonds, new Rsp.SM.WhitelistBondsEventArgs { result = ReadU16(), count = ReadU8() }); break;
                case (GAP << 8) | 1: Raise(BLEResponseGAPSetMode, new Rsp.GAP.SetModeEventArgs { result = ReadU16() }); break;
                case (GAP << 8) | 2: Raise(BLEResponseGAPDiscover, new Rsp.GAP.DiscoverEventArgs { result = ReadU16() }); break;
                case (GAP << 8) | 3:
                    Raise(BLEResponseGAPConnectDirect, new Rsp.GAP.ConnectDirectEventArgs { result = ReadU16(), connection_handle = ReadU8() });
                    break;
                case (GAP << 8) | 4: Raise(BLEResponseGAPEndProcedure, new Rsp.GAP.EndProcedureEventArgs { result = ReadU16() }); break;
                case (GAP << 8) | 5:
                    Raise(BLEResponseGAPConnectSelective, new Rsp.GAP.ConnectSelectiveEventArgs { result = ReadU16(), connection_handle = ReadU8() });
                    break;
                case (GAP << 8) | 6: Raise(BLEResponseGAPSetFiltering, new Rsp.GAP.SetFilteringEventArgs { result = ReadU16() }); break;
                case (GAP << 8) | 7: Raise(BLEResponseGAPSetScanParameters, new Rsp.GAP.SetScanParametersEventArgs { result = ReadU16() }); break;
            }
        }

        private void Event(byte cls, byte id)
        {
            switch ((cls << 8) | id)
            {
                case (FLASH << 8) | 0: Raise(BLEEventFlashPSKey, new Evt.Flash.PSKeyEventArgs { key = ReadU16(), value = ReadArray() }); break;
                case (CONNECTION << 8) | 0:
                    Raise(BLEEventConnectionStatus, new Evt.Connection.StatusEventArgs
                    {
                        connection = ReadU8(), flags = ReadU8(), address = ReadAddress(), address_type = ReadU8(),
                        conn_interval = ReadU16(), timeout = ReadU16(), latency = ReadU16(), bonding = ReadU8()
                    });
                    break;
                case (CONNECTION << 8) | 4:
                    Raise(BLEEventConnectionDisconnected, new Evt.Connection.DisconnectedEventArgs { connection = ReadU8(), reason = ReadU16() });
                    break;
                case (ATTCLIENT << 8) | 1:
                    Raise(BLEEventATTClientProcedureCompleted, new Evt.ATTClient.ProcedureCompletedEventArgs
                    {
                        connection = ReadU8(), result = ReadU16(), chrhandle = ReadU16()
                    });
                    break;
                case (ATTCLIENT << 8) | 2:
                    Raise(BLEEventATTClientGroupFound, new Evt.ATTClient.GroupFoundEventArgs
                    {
                        connection = ReadU8(), start = ReadU16(), end = ReadU16(), uuid = ReadArray()
                    });
                    break;
                case (ATTCLIENT << 8) | 4:
                    Raise(BLEEventATTClientFindInformationFound, new Evt.ATTClient.FindInformationFoundEventArgs
                    {
                        connection = ReadU8(), chrhandle = ReadU16(), uuid = ReadArray()
                    });
                    break;
                case (ATTCLIENT << 8) | 5:
                    Raise(BLEEventATTClientAttributeValue, new Evt.ATTClient.AttributeValueEventArgs
                    {
                        connection = ReadU8(), atthandle = ReadU16(), type = ReadU8(), value = ReadArray()
                    });
                    break;
                case (SM << 8) | 1: Raise(BLEEventSMBondingFail, new Evt.SM.BondingFailEventArgs { handle = ReadU8(), result = ReadU16() }); break;
                case (SM << 8) | 4:
                    Raise(BLEEventSMBondStatus, new Evt.SM.BondStatusEventArgs
                    {
                        bond = ReadU8(), keysize = ReadU8(), mitm = ReadU8(), keys = ReadU8()
                    });
                    break;
                case (GAP << 8) | 0:
                    Raise(BLEEventGAPScanResponse, new Evt.GAP.ScanResponseEventArgs
                    {
                        rssi = (sbyte)ReadU8(), packet_type = ReadU8(), sender = ReadAddress(), address_type = ReadU8(),
                        bond = ReadU8(), data = ReadArray()
                    });
                    break;
            }
        }

        private void Raise<T>(EventHandler<T> handler, T e)
        {
            if (handler != null)
            {
                handler(this, e);
            }
        }

        // Readers over the payload of the packet just completed. A payload shorter than the
        // message layout reads as zeros rather than throwing.
        private int PayloadEnd
        {
            get { return 4 + (((packet[0] & 0x07) << 8) | packet[1]); }
        }

        private byte ReadU8()
        {
            return readPos < PayloadEnd ? packet[readPos++] : (byte)0;
        }

        private ushort ReadU16()
        {
            return (ushort)(ReadU8() | (ReadU8() << 8));
        }

        private byte[] ReadAddress()
        {
            return ReadBytes(6);
        }

        private byte[] ReadArray()
        {
            return ReadBytes(ReadU8());
        }

        private byte[] ReadBytes(int count)
        {
            var bytes = new byte[Math.Max(0, Math.Min(count, PayloadEnd - readPos))];
            Array.Copy(packet, readPos, bytes, 0, bytes.Length);
            readPos += bytes.Length;
            return bytes;
        }

        // Writers for command parameters: integers little-endian, uint8array with a length byte
        // in front, bd_addr as 6 raw bytes.
        private static byte[] Command(byte cls, byte id, params byte[][] parameters)
        {
            var bytes = new List<byte> { 0, 0, cls, id };
            foreach (var parameter in parameters)
            {
                bytes.AddRange(parameter);
            }
            var length = bytes.Count - 4;
            bytes[0] = (byte)((length >> 8) & 0x07);
            bytes[1] = (byte)length;
            return bytes.ToArray();
        }

        private static byte[] U8(byte value)
        {
            return new[] { value };
        }

        private static byte[] U16(ushort value)
        {
            return new[] { (byte)value, (byte)(value >> 8) };
        }

        private static byte[] UInt8Array(byte[] value)
        {
            var bytes = new byte[value.Length + 1];
            bytes[0] = (byte)value.Length;
            value.CopyTo(bytes, 1);
            return bytes;
        }

        private static byte[] Address(byte[] address)
        {
            var bytes = new byte[6];
            Array.Copy(address, bytes, Math.Min(6, address.Length));
            return bytes;
        }
    }
}

namespace Bluegiga.BLE.Responses.System
{
    public class HelloEventArgs : EventArgs { }
    public class AddressGetEventArgs : EventArgs { public byte[] address; }
    public class GetInfoEventArgs : EventArgs
    {
        public ushort major, minor, patch, build, ll_version;
        public byte protocol_version, hw;
    }
    public class WhitelistAppendEventArgs : EventArgs { public ushort result; }
    public class WhitelistRemoveEventArgs : EventArgs { public ushort result; }
}

namespace Bluegiga.BLE.Responses.Flash
{
    public class PSDefragEventArgs : EventArgs { }
    public class PSDumpEventArgs : EventArgs { }
    public class PSEraseAllEventArgs : EventArgs { }
    public class PSSaveEventArgs : EventArgs { public ushort result; }
    public class PSLoadEventArgs : EventArgs { public ushort result; public byte[] value; }
    public class PSEraseEventArgs : EventArgs { }
    public class ErasePageEventArgs : EventArgs { public ushort result; }
}

namespace Bluegiga.BLE.Responses.Attributes
{
    public class ReadEventArgs : EventArgs { public ushort handle, offset, result; public byte[] value; }
}

namespace Bluegiga.BLE.Responses.Connection
{
    public class DisconnectEventArgs : EventArgs { public byte connection; public ushort result; }
}

namespace Bluegiga.BLE.Responses.ATTClient
{
    public class ReadByGroupTypeEventArgs : EventArgs { public byte connection; public ushort result; }
    public class FindInformationEventArgs : EventArgs { public byte connection; public ushort result; }
    public class ReadByHandleEventArgs : EventArgs { public byte connection; public ushort result; }
    public class AttributeWriteEventArgs : EventArgs { public byte connection; public ushort result; }
    public class WriteCommandEventArgs : EventArgs { public byte connection; public ushort result; }
}

namespace Bluegiga.BLE.Responses.SM
{
    public class EncryptStartEventArgs : EventArgs { public byte handle; public ushort result; }
    public class SetBondableModeEventArgs : EventArgs { }
    public class DeleteBondingEventArgs : EventArgs { public ushort result; }
    public class SetParametersEventArgs : EventArgs { }
    public class GetBondsEventArgs : EventArgs { public byte bonds; }
    public class WhitelistBondsEventArgs : EventArgs { public ushort result; public byte count; }
}

namespace Bluegiga.BLE.Responses.GAP
{
    public class SetModeEventArgs : EventArgs { public ushort result; }
    public class DiscoverEventArgs : EventArgs { public ushort result; }
    public class ConnectDirectEventArgs : EventArgs { public ushort result; public byte connection_handle; }
    public class EndProcedureEventArgs : EventArgs { public ushort result; }
    public class ConnectSelectiveEventArgs : EventArgs { public ushort result; public byte connection_handle; }
    public class SetFilteringEventArgs : EventArgs { public ushort result; }
    public class SetScanParametersEventArgs : EventArgs { public ushort result; }
}

namespace Bluegiga.BLE.Events.Flash
{
    public class PSKeyEventArgs : EventArgs { public ushort key; public byte[] value; }
}

namespace Bluegiga.BLE.Events.Connection
{
    public class StatusEventArgs : EventArgs
    {
        public byte connection, flags, address_type, bonding;
        public byte[] address;
        public ushort conn_interval, timeout, latency;
    }
    public class DisconnectedEventArgs : EventArgs { public byte connection; public ushort reason; }
}

namespace Bluegiga.BLE.Events.ATTClient
{
    public class ProcedureCompletedEventArgs : EventArgs { public byte connection; public ushort result, chrhandle; }
    public class GroupFoundEventArgs : EventArgs { public byte connection; public ushort start, end; public byte[] uuid; }
    public class FindInformationFoundEventArgs : EventArgs { public byte connection; public ushort chrhandle; public byte[] uuid; }
    public class AttributeValueEventArgs : EventArgs { public byte connection; public ushort atthandle; public byte type; public byte[] value; }
}

namespace Bluegiga.BLE.Events.SM
{
    public class BondingFailEventArgs : EventArgs { public byte handle; public ushort result; }
    public class BondStatusEventArgs : EventArgs { public byte bond, keysize, mitm, keys; }
}

namespace Bluegiga.BLE.Events.GAP
{
    /// <summary>
    /// The event argument classes in this stub have public writable fields that are filled by
    /// object initializers, whereas BGLib's classes take their values through a constructor and
    /// keep them in readonly fields.
    /// </summary>
    public class ScanResponseEventArgs : EventArgs
    {
        public sbyte rssi;
        public byte packet_type, address_type, bond;
        public byte[] sender, data;
    }
}
