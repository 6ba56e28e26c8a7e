using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SollaBex
{
    /// <summary>
    /// Advertising data types (Bluetooth assigned numbers) read from a scan response.
    /// </summary>
    internal enum BleAdvertisingDataType : byte
    {
        CompleteListof128BitServiceClassUUIDs = 0x07,
        CompleteLocalName = 0x09,
        ServiceData = 0x16
    }

    /// <summary>
    /// One [length][type][value] structure of an advertising packet.
    /// </summary>
    internal class BleAdvertisingData
    {
        public BleAdvertisingData(BleAdvertisingDataType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public BleAdvertisingDataType Type { get; }
        public byte[] Data { get; }

        public string ToAsciiString() => Encoding.ASCII.GetString(Data);
    }

    internal static class ByteArrayExtensions
    {
        /// <summary>
        /// Cuts the array into consecutive chunks of size bytes; the last one may be shorter.
        /// </summary>
        public static IEnumerable<byte[]> Split(this byte[] array, int size)
        {
            for (var i = 0; i < array.Length; i += size)
            {
                yield return array.Skip(i).Take(size).ToArray();
            }
        }

        /// <summary>
        /// Reads 16 little-endian bytes as a UUID string, such as "c1b25000-caaf-6d0e-4c33-7dae30052840".
        /// </summary>
        public static string ToBleGuid(this byte[] bytes)
        {
            var hex = string.Concat(bytes.Reverse().Select(b => b.ToString("x2")));
            if (bytes.Length != 16)
            {
                return hex;
            }
            return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4) + "-" + hex.Substring(16, 4) + "-" + hex.Substring(20);
        }
    }
}
