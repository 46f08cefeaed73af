/*
 * Tests the USB UART connection classes against simulated devices. Each test first registers
 * device records with Device.Attach, as comma-separated serial, description, port and optionally
 * location and id. It then lists, waits for, opens, talks to, reprograms or closes a device. The
 * Connect helper links a record to a Device's port, so tests that use it must create the Device
 * first.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FTD2XX_NET;
using Xunit;
using ZALVERO.ATE.MKVIIIConnection;
using ZALVERO.ATE.UartConnection;

namespace ZALVERO.ATE.Tests
{
    public class UsbTests
    {
        /// <summary>
        /// Always attaches and opens serial MK8-0001, so a test needing another serial attaches and
        /// connects by hand. A failed open fails the test here instead of returning an unopened
        /// connection.
        /// </summary>
        public static async Task<T> Connect<T>(Device device, string description = "Selmetra USB") where T : UsbUartConnection, new()
        {
            Device.Attach($"MK8-0001,{description},{device.Port}");
            var connection = new T();
            Assert.True(await connection.Connect("MK8-0001"));
            return connection;
        }

        [Fact]
        public async Task ListsTheDevicesOfOneConnectionType()
        {
            // The signal source's description is not a board's, and a node at location 0 with
            // id 0 is no device.
            Device.Attach("MK8-0001,Selmetra USB,1", "MK8-0002,MK8 Signal Source,2", "MK8-0003,Selmetra USB,3,0,0");

            // Of three records, MK8-0002 is dropped for its description and MK8-0003 for its
            // location and id of 0. That leaves one entry.
            var boards = await Connection.ListUsbDevices<MKVIIIBoardConnection>();

            Assert.Equal("Selmetra USB(MK8-0001) at 1", string.Join(",", boards.Select(d => d + " at " + d.LocationId)));
        }

        [Fact]
        public async Task WaitsForAUsbDeviceToBePluggedIn()
        {
            Device.Attach();
            // The record appears only after 300 ms, so with a 100 ms poll the wait sees a few
            // empty polls and still succeeds well inside the 3000 ms limit.
            _ = Task.Delay(300).ContinueWith(_ => Device.Attach("MK8-0001,Selmetra USB,1"));
            Assert.True(await UsbDeviceDetection.WaitForConnection<MKVIIIBoardConnection>("MK8-0001", CancellationToken.None, timeout: 3000, pollInterval: 100));

            // By description, a device at location 0 is not taken.
            string[] descriptions = { "Selmetra USB" };
            Device.Attach("MK8-0002,Selmetra USB,1,0");
            // An empty serial with the true flag and a description list makes the wait match by
            // description. With only a location-0 device, it returns false after 500 ms rather
            // than throwing.
            Assert.False(await UsbDeviceDetection.WaitForConnection<MKVIIIBoardConnection>("", CancellationToken.None, true, descriptions, 500, 100));
            Device.Attach("MK8-0002,Selmetra USB,1,0", "MK8-0003,Selmetra USB,2");
            // Adding MK8-0003 at location 2 gives a match, so the same call now returns true.
            Assert.True(await UsbDeviceDetection.WaitForConnection<MKVIIIBoardConnection>("", CancellationToken.None, true, descriptions, 500, 100));

            // An already-cancelled token throws instead of returning false.
            await Assert.ThrowsAsync<OperationCanceledException>(() => UsbDeviceDetection.WaitForConnection<MKVIIIBoardConnection>("MK8-0009", new CancellationToken(true), timeout: 500, pollInterval: 100));
        }

        [Fact]
        public async Task WaitsForAUsbDeviceThroughWmiArrivals()
        {
            Device.Attach();
            _ = Task.Delay(500).ContinueWith(_ => Device.Attach("MK8-0001,Selmetra USB,1"));
            Assert.True(await UsbDeviceDetection.WaitForWmiConnection<MKVIIIBoardConnection>("MK8-0001", 5000));

            // An unseen serial yields false after the 1500 ms limit, not an exception.
            Assert.False(await UsbDeviceDetection.WaitForWmiConnection<MKVIIIBoardConnection>("MK8-0009", 1500));
        }

        [Fact]
        public async Task SendsTextCommands()
        {
            using var device = new Device();
            using var board = await Connect<MKVIIIBoardConnection>(device);
            var sent = new ConcurrentQueue<string>();
            var messages = new ConcurrentQueue<string>();
            board.MessageSent += (s, e) => sent.Enqueue(e.Message);
            board.MessageReceived += (s, e) => messages.Enqueue(e.Message);

            // A reply split over two reads arrives as one message, one message per terminator.
            var request = board.MessageRequest("ping");
            // The reply is sent only once the device has seen the request, so it can't arrive
            // before the request is pending.
            await Device.Until(() => device.Received.Count > 0);
            device.Send("po");
            await Task.Delay(300);
            // The 300 ms gap puts "po" and "ng" in separate reads. The zero byte ends "pong",
            // "two" is a second whole message, and "thr" stays buffered without a terminator.
            device.Send("ng\0two\0thr");
            Assert.Equal("pong", await request);
            Assert.Equal(new[] { "ping" }, sent);
            await Device.Until(() => messages.Count == 2);

            // No reply comes within 300 ms, so this throws; the buffered "thr" is not taken as its
            // answer.
            await Assert.ThrowsAsync<TimeoutException>(() => board.MessageRequest("ping", 300));
            // "ee" plus the terminator completes the buffered "thr" as "three".
            device.Send("ee\0");
            await Device.Until(() => messages.Count == 3);
            Assert.Equal(new[] { "pong", "two", "three" }, messages);

            board.Disconnect();
            // A closed connection refuses requests with InvalidOperationException rather than
            // timing out.
            await Assert.ThrowsAsync<InvalidOperationException>(() => board.MessageRequest("ping"));
        }

        [Fact]
        public async Task SendsBinaryFrames()
        {
            // The device is built with a three-byte reply, which DataRequest returns as bytes. The
            // two sent bytes show up in Received as one two-character string.
            using var device = new Device("\x01\x02\x03");
            using var board = await Connect<MKVIIIBoardConnection>(device);

            Assert.Equal(new byte[] { 1, 2, 3 }, await board.DataRequest(new byte[] { 0x10, 0x20 }));
            Assert.Equal(new[] { "\x10\x20" }, device.Received);
        }

        [Fact]
        public async Task ChecksADeviceBySerial()
        {
            using var device = new Device();
            // Nothing listens on port 1, so MK8-0002 can't be opened.
            Device.Attach($"MK8-0001,Selmetra USB,{device.Port}", "MK8-0002,Selmetra USB,1");

            Assert.Equal(ConnectionStatus.Connected, await Connection.Verify<MKVIIIBoardConnection>("MK8-0001"));
            Assert.Equal(ConnectionStatus.Disconnected, await Connection.Verify<MKVIIIBoardConnection>("MK8-0002"));
            // A blank serial gives Unknown, not Disconnected.
            Assert.Equal(ConnectionStatus.Unknown, await Connection.Verify<MKVIIIBoardConnection>(" "));

            // The open device is not the one asked for.
            using var board = await Connect<MKVIIIBoardConnection>(device);
            Assert.Equal(ConnectionStatus.IncorrectDevice, await board.CheckConnection("MK8-0002"));
        }

        [Fact]
        public async Task DrivesThePins()
        {
            using var device = new Device();
            using var log = new TraceLog();
            using var board = await Connect<MKVIIIBoardConnection>(device);

            // Every pin but bit 1 is an output and goes low; bit 1 stays high.
            Assert.True(board.Suspend());
            // The pins change after Suspend returns, so the test polls before asserting.
            await Device.Until(() => board.GetPins() == 0x02);
            Assert.Equal((byte)0x02, board.GetPins());
            Assert.True(board.Resume());
            // The trace for this port must end with a 9600 then a 187500 baud setting.
            Assert.EndsWith("SetBaudRate 9600;SetBaudRate 187500", log.Settings(device.Port));

            Assert.True(board.SetRts(true) && board.SetDtr(true) && board.SetBaudRate(57600) && board.Purge());
            await board.Send("x");
            await Device.Until(() => device.Received.Count > 0);
            Assert.Equal(new[] { "x" }, device.Received);

            board.Disconnect();
            // Every setter must return false once disconnected. A single true would make the
            // assertion fail.
            Assert.False(board.SetRts(true) || board.SetDtr(true) || board.SetBaudRate(9600) || board.SetBitMode(0xFF, 1));
            Assert.Null(board.GetPins());
        }

        [Fact]
        public async Task ProgramsABlankEeprom()
        {
            using var device = new Device();
            // An empty serial with this description stands for an unprogrammed chip, which must
            // still be listed.
            Device.Attach($",Unprogrammed Device,{device.Port}");
            var blank = (await Connection.ListUsbDevices<MKVIIIBoardConnection>()).Single();
            using var board = new MKVIIIBoardConnection();
            // Programming before connecting throws.
            Assert.Throws<InvalidOperationException>(() => board.ConfigureEEProm("MK8-0042", "Selmetra USB"));

            Assert.True(await board.Connect(blank));
            Assert.True(board.ConfigureEEProm("MK8-0042", "Selmetra USB"));
            Assert.Equal(new byte[128], await board.ReadFtdiUserArea());

            // Relisting shows the device under its new serial and description.
            Assert.Equal("Selmetra USB(MK8-0042)", (await Connection.ListUsbDevices<MKVIIIBoardConnection>()).Single().ToString());
            var eeprom = new FTDI.FT232R_EEPROM_STRUCTURE();
            var ftdi = new FTDI();
            ftdi.OpenBySerialNumber("MK8-0042");
            Assert.Equal(FTDI.FT_STATUS.FT_OK, ftdi.ReadFT232REEPROM(eeprom));
            ftdi.Close();
            // The chip's EEPROM is read directly to check the fields programming sets.
            Assert.Equal("0403 6001 300 - False False", $"{eeprom.VendorID:X4} {eeprom.ProductID:X4} {eeprom.MaxPower} {eeprom.Manufacturer} {eeprom.SelfPowered} {eeprom.RemoteWakeup}");
        }

        [Fact]
        public async Task EndsAConnection()
        {
            using var device = new Device();
            // There is no using here, because the test disposes the board itself.
            var board = await Connect<MKVIIIBoardConnection>(device);

            board.Disconnect();
            Assert.False(board.IsConnected);
            // A disconnected connection can reopen the same serial, and Dispose closes it again.
            Assert.True(await board.Connect("MK8-0001"));
            board.Dispose();
            Assert.False(board.IsConnected);
        }
    }
}
