using System.IO.Ports;
using System.Linq;
using System.Threading;
using SollaBex;
using Xunit;

namespace SollaBex.Tests
{
    /// <summary>
    /// CVLCI_Lite over a pty that stands for the device's serial port.
    /// </summary>
    public class CVLCI_LiteTests
    {
        [Fact]
        public void WriteTakesAReplyThatComesInTwoParts()
        {
            using (var device = new Pty())
            using (var port = new SerialPort(device.Name, 115200))
            {
                port.Open();
                CVLCI_Lite.VLCI_init(port);
                // A general response with no error: header, command, length 2, error code, checksum.
                var reply = new byte[] { 0xA4, 0xA0, 0x81, 2, 0 };
                reply = reply.Concat(new[] { (byte)reply.Sum(b => b) }).ToArray();
                var answer = new Thread(() =>
                {
                    device.ReadBytes(11);
                    device.Write(reply.Take(5).ToArray());
                    Thread.Sleep(300);
                    device.Write(reply.Skip(5).ToArray());
                });
                answer.Start();

                CVLCI_Lite.VLCI_Write(0x0102, 5);
                answer.Join();
            }
        }
    }
}
