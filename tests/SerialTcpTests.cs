/*
 * Tests for the caller-side serial and TCP connection classes. The serial test plays the device on
 * a Linux pseudo-terminal through libc and reads the line settings back with stty. The TCP test
 * uses a Device and checks the request replies, the four message and data events, CheckConnection,
 * Verify, and how a refused connect and a hang-up are handled.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Xunit;
using ZALVERO.ATE.UartConnection;

namespace ZALVERO.ATE.Tests
{
    /// <summary>
    /// A caller's serial device: 115200 baud, odd parity, two stop bits.
    /// </summary>
    public class SerialMeter : SerialUartConnection
    {
        public override Task<bool> Connect(string port) => Connect(port, BaudRate.B115200, System.IO.Ports.Parity.Odd, System.IO.Ports.StopBits.Two, DataBits.Eight, Handshake.None, 1000);

        /// <summary>
        /// Needs no reply from the device.
        /// </summary>
        protected override Task<bool> VerifyDeviceConnection() => Task.FromResult(IsConnected);
    }

    public class TcpMeter : TcpUartConnection
    {
        protected override Task<bool> VerifyDeviceConnection() => Task.FromResult(IsConnected);
    }

    public class SerialTcpTests
    {
        /// <summary>
        /// These libc imports tie the serial test to a system whose libc provides them.
        /// </summary>
        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);

        private static FileStream OpenPty(out string port)
        {
            int master = posix_openpt(0x102);
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            port = Marshal.PtrToStringAnsi(ptsname(master));
            // The FileStream owns the master descriptor, so disposing it closes the pair. Buffer
            // size 1 turns off FileStream buffering, so each Write reaches the meter at once.
            return new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
        }

        [Fact]
        public async Task TalksToASerialPortDevice()
        {
            // A pseudo-terminal pair: the meter opens the port, the test plays the device on the
            // other end.
            using var device = OpenPty(out string port);
            using var meter = new SerialMeter();
            var sent = new ConcurrentQueue<string>();
            var received = new ConcurrentQueue<string>();
            meter.MessageSent += (s, e) => sent.Enqueue(e.Message);
            meter.MessageReceived += (s, e) => received.Enqueue(e.Message);

            Assert.True(await meter.Connect(port));
            // stty -F prints the termios of the slave end the meter has open.
            var stty = Process.Start(new ProcessStartInfo("stty", $"-F {port} -a") { RedirectStandardOutput = true });
            string settings = stty.StandardOutput.ReadToEnd();
            // A pseudo-terminal keeps the parity's sense and the stop bits, though it forces 8 data
            // bits with no parity check.
            Assert.Matches("speed 115200 .* parodd .* cstopb ", settings.Replace("\n", " "));

            Assert.True(await meter.Send("MEAS?\n"));
            var buffer = new byte[64];
            // WaitAsync bounds the blocking read to 5 s and fails the test after that, though the
            // read itself keeps running.
            int read = await Task.Run(() => device.Read(buffer)).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("MEAS?\n", Encoding.UTF8.GetString(buffer, 0, read));
            Assert.Equal(new[] { "MEAS?\n" }, sent);
            device.Write(Encoding.UTF8.GetBytes("1.5\n"));
            // Until polls up to 50 times, 100 ms apart, and returns without failing, so the
            // assertion after it is what fails.
            await Device.Until(() => received.Count > 0);
            Assert.Equal(new[] { "1.5\n" }, received);

            Assert.Equal(ConnectionStatus.Connected, await meter.CheckConnection(port));
            // A port that isn't this pseudo-terminal is expected to give IncorrectDevice.
            Assert.Equal(ConnectionStatus.IncorrectDevice, await meter.CheckConnection("/dev/ttyS9"));
            meter.Disconnect();
            Assert.False(meter.IsConnected);
            // A pseudo-terminal drops the parity flag, and SerialPort then refuses to open it
            // again: the meter connects again to a new one, and so does Verify.
            using var other = OpenPty(out string otherPort);
            Assert.True(await meter.Connect(otherPort));
            Assert.True(await meter.Send("MEAS?\n"));
            read = await Task.Run(() => other.Read(buffer)).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal("MEAS?\n", Encoding.UTF8.GetString(buffer, 0, read));
            other.Write(Encoding.UTF8.GetBytes("2.5\n"));
            await Device.Until(() => received.Count > 1);
            Assert.Equal(new[] { "1.5\n", "2.5\n" }, received);
            meter.Disconnect();
            using var third = OpenPty(out string thirdPort);
            Assert.Equal(ConnectionStatus.Connected, await Connection.Verify<SerialMeter>(thirdPort));
            Assert.NotNull(Connection.ListSerialDevices<SerialMeter>());
        }

        [Fact]
        public async Task TalksToATcpDevice()
        {
            // Each chunk the meter sends takes the next reply, so MEAS? gets "OK\r\n", the byte 9
            // gets 1, 2 and QUIT gets "BYE\r\n".
            using var device = new Device("OK\r\n", "\x01\x02", "BYE\r\n");
            using var meter = new TcpMeter();
            var events = new ConcurrentQueue<string>();
            meter.MessageSent += (s, e) => events.Enqueue("message sent " + e.Message);
            meter.DataSent += (s, e) => events.Enqueue("data sent " + Device.Text(e.Data));
            meter.DataReceived += (s, e) => events.Enqueue("data received " + Device.Text(e.Data));
            meter.MessageReceived += (s, e) => events.Enqueue("message received " + e.Message);

            Assert.True(await meter.Connect("127.0.0.1", device.Port));
            Assert.Equal("OK\r\n", await meter.MessageRequest("MEAS?"));
            Assert.Equal(new byte[] { 1, 2 }, await meter.DataRequest(new byte[] { 9 }));
            // Two requests give six events: a sent, data received and message received event for
            // each.
            await Device.Until(() => events.Count == 6);
            // A reply can arrive before the sent event is raised.
            string[] expected = { "message sent MEAS?", "data received OK\r\n", "message received OK\r\n", "data sent \x09", "data received \x01\x02", "message received \x01\x02" };
            // Sorting both sides checks which events came, not their order.
            Assert.Equal(expected.Order(), events.Order());
            Assert.Equal(new[] { "MEAS?", "\x09" }, device.Received);

            Assert.Equal(ConnectionStatus.Connected, await meter.CheckConnection("127.0.0.1", device.Port));
            // A host of one space is expected to give Unknown.
            Assert.Equal(ConnectionStatus.Unknown, await meter.CheckConnection(" ", device.Port));
            meter.Disconnect();
            Assert.False(meter.IsConnected);
            Assert.True(await meter.Connect(new IPEndPoint(IPAddress.Loopback, device.Port)));
            meter.Disconnect();
            // Verify with a type argument is expected to report Connected for the same endpoint.
            Assert.Equal(ConnectionStatus.Connected, await Connection.Verify<TcpMeter>("127.0.0.1", device.Port));

            // Nothing listens on a port that was just freed.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener frees the port, so the connect below is refused.
            listener.Stop();
            Assert.False(await meter.Connect("127.0.0.1", free));

            // The device hangs up once a request shows that it serves this connection.
            Assert.True(await meter.Connect("127.0.0.1", device.Port));
            Assert.Equal("BYE\r\n", await meter.MessageRequest("QUIT"));
            // A graceful close (no reset) is what the meter is expected to notice on its own, with
            // IsConnected turning false within Until's 5 s.
            device.HangUp(false);
            await Device.Until(() => !meter.IsConnected);
            Assert.False(meter.IsConnected);
        }
    }
}
