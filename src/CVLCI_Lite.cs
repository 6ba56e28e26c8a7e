/*
 * Sends framed commands to a device over a serial port and checks the framed reply that comes
 * back. A frame has two header bytes, a command byte, a length byte at index 3, then that many
 * bytes of payload followed by the checksum. All calls share one static port and one static
 * buffer: the reply overwrites the request in the same array. VLCI_init must run first, or the
 * public methods throw ArgumentNullException.
 */
using System;
using System.IO.Ports;

namespace SollaBex
{
    class CVLCI_Lite
    {
        //Error codes
        const byte VLCI_NO_ERROR = 0x00;
        const byte VLCI_ERROR_BADCHECKSUM = 0x01;
        const byte VLCI_ERROR_UNKNOWNCMD = 0x02;
        //address error
        const sbyte VLCI_WARNING_BADADDR = -1;

        //General
        const byte VLCI_GET_PROBING = 0x01;
        const byte VLCI_GET_FIRM_REV = 0x80;
        const byte VLCI_RESET = 0x81;
        const byte VLCI_GENERAL_RESPONSE = 0x81;
        const byte VLCI_READ_ADDR = 0x82;
        const byte VLCI_WRITE_ADDR = 0x83;
        const byte VLCI_SET_DATA_TRANSFER = 0x92;

        static SerialPort vlci_comPort;
        /// <summary>
        /// Holds the request being sent, then the reply read back into it.
        /// </summary>
        static byte[] vlci_data;
        static byte vlci_checksum;
        static byte vlci_errorcode;

        public static bool VLCI_init(SerialPort vlciPort)
        {
            vlci_comPort = vlciPort;
            return true;
        }

        private static bool VLCI_Send()
        {
            try
            {
                vlci_checksum = 0x00;
                // The checksum is the byte sum of indices 0 to length+2; byte addition wraps
                // modulo 256.
                for (int i = 0; i < vlci_data[3] + 3; i++)
                {
                    vlci_checksum += vlci_data[i];
                }
                // The length byte counts the checksum, so it lands at index length+3. With length
                // 7 it goes at index 10, and 11 bytes are sent.
                vlci_data[vlci_data[3] + 3] = vlci_checksum;
                // Drops stale input so an old reply is not read as this one's.
                vlci_comPort.ReadExisting();
                vlci_comPort.Write(vlci_data, 0, vlci_data[3] + 4);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool VLCI_Receive()
        {
            try
            {
                vlci_errorcode = 0x00;
                vlci_checksum = 0x00;

                if (vlci_data[2] == VLCI_WRITE_ADDR)
                {
                    // Uses the request's length before the header is overwritten. With length 7,
                    // (4/4+1)*8+1000 gives 1016 ms.
                    vlci_comPort.ReadTimeout = ((vlci_data[3] - 3) / 4 + 1) * 8 + 1000;
                }

                vlci_data[0] = (byte)vlci_comPort.ReadByte();
                vlci_data[1] = (byte)vlci_comPort.ReadByte();
                vlci_data[2] = (byte)vlci_comPort.ReadByte();
                vlci_data[3] = (byte)vlci_comPort.ReadByte();
                // Read may return fewer bytes than asked, so it is called until the whole payload
                // has come; a timeout throws and fails the receive.
                for (int count = 0; count < vlci_data[3];)
                {
                    count += vlci_comPort.Read(vlci_data, 4 + count, vlci_data[3] - count);
                }

                vlci_comPort.ReadTimeout = SerialPort.InfiniteTimeout;

                for (int i = 0; i < vlci_data[3] + 3; i++)
                {
                    vlci_checksum += vlci_data[i];
                }

                if (vlci_data[2] == VLCI_GENERAL_RESPONSE)
                {
                    // For a general response, the first payload byte is the device's error code.
                    vlci_errorcode = vlci_data[4];
                }

                if (vlci_checksum != vlci_data[vlci_data[3] + 3])
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void VLCI_Write(short address, int data)
        {
            // Any failure below, including a bad checksum or a device error, surfaces as
            // TimeoutException.
            if (vlci_comPort == null) throw new ArgumentNullException();

            vlci_data = new byte[256];
            vlci_data[0] = 0xA4;
            vlci_data[1] = 0xA0;
            vlci_data[2] = VLCI_WRITE_ADDR;
            vlci_data[3] = 7;
            // The address is placed low byte first.
            vlci_data[4] = (byte)(address & 0xFF);
            vlci_data[5] = (byte)(address >> 8);
            // BitConverter uses the machine's byte order, so the four data bytes follow the host's
            // endianness.
            byte[] temp = BitConverter.GetBytes(data);
            for (int i = 0; i < 4; i++)
            {
                vlci_data[6 + i] = temp[i];
            }

            if (VLCI_Send() == false)
            {
                throw new TimeoutException();
            }
            if (VLCI_Receive() == false)
            {
                throw new TimeoutException();
            }
            if (vlci_errorcode != VLCI_NO_ERROR)
            {
                throw new TimeoutException();
            }
        }

        public static void VLCI_SetData_Transfer(bool mode)
        {
            if (vlci_comPort == null) throw new ArgumentNullException();

            vlci_data = new byte[256];
            vlci_data[0] = 0xA0;
            vlci_data[1] = 0x00;
            vlci_data[2] = VLCI_SET_DATA_TRANSFER;
            vlci_data[3] = 2;
            // true becomes 1, false becomes 0.
            vlci_data[4] = Convert.ToByte(mode);

            if (VLCI_Send() == false)
            {
                throw new TimeoutException();
            }
            if (VLCI_Receive() == false)
            {
                throw new TimeoutException();
            }
            if (vlci_errorcode != VLCI_NO_ERROR)
            {
                throw new TimeoutException();
            }
        }
    }
}
