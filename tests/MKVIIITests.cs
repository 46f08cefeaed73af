/*
 * Tests of the MKVIII connection classes, each against a Device on a loopback TCP port that
 * FTD2XX_DEVICES lists, so the FTDI stub carries the bytes. Most tests queue the replies in order,
 * call library methods and then compare the chunks the Device received with the expected commands,
 * either XOn/XOff-wrapped text or 32-byte frames built by Frame. The expected values also spell
 * out the failure results: false, null or "".
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZALVERO.ATE.MKVIIIConnection;
using static ZALVERO.ATE.MKVIIIConnection.MKVIIIConnection;
using static ZALVERO.ATE.Tests.Device;

namespace ZALVERO.ATE.Tests
{
    public class MKVIIITests
    {
        /// <summary>
        /// Board connections are found by the description "Selmetra USB"; other tests pass the
        /// description they need.
        /// </summary>
        private static Task<MKVIIIBoardConnection> Board(Device device) => UsbTests.Connect<MKVIIIBoardConnection>(device);

        [Fact]
        public async Task WaitsForABoardOrASignalSource()
        {
            // No Device is started here, so both waits are expected to succeed from the listed
            // entries alone.
            Attach("MK8-0001,Selmetra USB,1", "MK8-0002,MK8 Signal Source,2");

            Assert.True(await MKVIIIBoardConnection.WaitForConnection(CancellationToken.None));
            Assert.True(await MKVIIISignalSourceConnection.WaitForConnection(CancellationToken.None));
        }

        [Fact]
        public async Task ConnectsEachDeviceWithItsLineSettings()
        {
            using var log = new TraceLog();
            // The log joins trace lines with ';', so each settings string completes the first two
            // lines: "SetBaudRate 187500;SetFlowControl 0x0400 0 0", where the trailing "0 0" are
            // the traced XOn and XOff arguments.
            var expected = new (MKVIIIConnection.MKVIIIConnection, string, string)[]
            {
                (new MKVIIIBoardConnection(), "Selmetra USB", "187500;SetFlowControl 0x0400"),
                (new MKVIIIModuleConnection(), "Radio Module Interface", "115200;SetFlowControl 0x0000"),
                (new MKVIIISignalSourceConnection(), "MK8 Signal Source", "115200;SetFlowControl 0x0400"),
            };
            foreach (var (connection, description, settings) in expected)
            {
                // A fresh Device per case gives each connection its own port, which keeps
                // log.Settings from mixing lines across loop passes, since the log lives for the
                // whole test.
                using var device = new Device();
                Attach($"MK8-0001,{description},{device.Port}");
                Assert.True(await connection.Connect("MK8-0001"));
                Assert.Equal($"SetBaudRate {settings} 0 0;SetDataCharacteristics 8 0 0;SetDTR False;SetRTS False;SetTimeouts 1000 1000", log.Settings(device.Port));
                connection.Dispose();
            }
        }

        [Fact]
        public async Task SendsRadioAndSensorCommands()
        {
            using var device = new Device("C\0", "X\0", "P\0", "R\0", "F\0", "L\0", "M\0", "O\0", "S\0", "C\0");
            using var board = await Board(device);

            Assert.True(await board.RadioOn());
            Assert.True(await board.RadioOff());
            Assert.True(await board.EnablePacketSend());
            Assert.True(await board.SendRadioSettings(10, 20, 30, 5));
            Assert.True(await board.SaveRadioSettings(1, 2, 3, 4));
            Assert.True(await board.SensorsOff());
            Assert.True(await board.EnableModulePacketSend());
            Assert.True(await board.DisableModulePacketSend());
            Assert.True(await board.SetupDevice());
            Assert.False(await board.RadioOff());
            string[] commands = { "C", "X", "P", "R10,20,30,5", "F1,2,3,4", "L", "M", "O", "S1,0,0,0,0,0,0,0,0,0,7", "X" };
            // Every command arrives as its own chunk wrapped in XOn and XOff; for example,
            // SendRadioSettings(10, 20, 30, 5) arrives as XOn + "R10,20,30,5" + XOff.
            Assert.Equal(commands.Select(c => XOn + c + XOff), device.Received);
        }

        [Fact]
        public async Task ReadsSensorData()
        {
            // "Data12,34,56,78" is expected to fill channels 0 to 3 with 12, 34, 56 and 78, and
            // the "N" reply to give null.
            using var device = new Device("Data12,34,56,78\0", "N\0");
            using var board = await Board(device);

            var data = await board.SensorsOnData();
            Assert.Equal(new double[] { 12, 34, 56, 78 }, new[] { data.Channel0, data.Channel1, data.Channel2, data.Channel3 });
            Assert.Null(await board.SensorsOnData());
        }

        [Fact]
        public async Task FindsAndTestsTheRadioModule()
        {
            // The hex fields 3F and 40 come back as Rssi 63 and 64, with Offset the target minus
            // Rssi: 70 − 63 = 7 and 70 − 64 = 6. Only the "A" reply passes.
            using var device = new Device("A1,2,3F,3F\0", "N1,2,40,40\0");
            using var module = await UsbTests.Connect<MKVIIIModuleConnection>(device, "Radio Module Interface");

            Assert.Equal("MK8-0001", await module.GetModuleSerial());
            var passed = await module.TestReceiverRssi(1, 2, 3, 70);
            Assert.Equal("True Offset: 7, Rssi: 63, Target: 70", passed.HasPassed + " " + passed);
            var failed = await module.TestReceiverRssi(1, 2, 3, 70);
            Assert.Equal("False Offset: 6, Rssi: 64, Target: 70", failed.HasPassed + " " + failed);
            // The first chunk is the RSSI request, so GetModuleSerial sent nothing to the device.
            Assert.Equal(XOn + "A1,2,3,70" + XOff, device.Received.ToArray()[0]);

            // Once the list holds only a board entry, the module serial is expected to be null.
            Attach("MK8-0002,Selmetra USB,1");
            Assert.Null(await module.GetModuleSerial());
        }

        [Fact]
        public async Task SendsASignalTestPacket()
        {
            using var device = new Device("T\0");
            using var source = await UsbTests.Connect<MKVIIISignalSourceConnection>(device, MKVIIISignalSourceConnection.DeviceTypeDescription);

            Assert.True(await source.SignalTestPacketSend());
            Assert.Equal(new[] { XOn + "T" + XOff }, device.Received);
        }

        [Fact]
        public async Task ReadsTheFirmwareVersion()
        {
            // The second reply differs from the first only in its next-to-last byte and is
            // expected to give ""; the one-byte "A" comes back as "A".
            using var device = new Device("A1.20\0\0\xc1X", "A1.20\0\0\xc2X", "A");
            using var board = await Board(device);

            Assert.Equal("1.20", await board.GetFirmwareVersion());
            Assert.Equal("", await board.GetFirmwareVersion());
            Assert.Equal("A", await board.GetFirmwareVersion());
            Assert.Equal(Frame('V'), device.Received.ToArray()[0]);
        }

        [Fact]
        public async Task ReadsCurrentValues()
        {
            // After 'A' and one more byte, each pair is read low byte first: 0x34, 0x12 gives
            // 0x1234. A reply starting with 'B' gives null.
            using var device = new Device("A\x05\x34\x12\x78\x56X", "A\x01X", "B\x03\x01\x00X");
            using var board = await Board(device);

            Assert.Equal(new List<int> { 0x1234, 0x5678 }, await board.GetCurrentValues());
            Assert.Equal(new List<byte> { (byte)'A', 1, (byte)'X' }, await board.GetRawCurrentValues());
            Assert.Null(await board.GetCurrentValues());
            Assert.Equal(new[] { Frame('C'), Frame('e'), Frame('C') }, device.Received);
        }

        [Fact]
        public async Task SetsFrequencyDataGainAndCarrier()
        {
            // The setters need only an "A" reply, and their bytes fill the frame from byte 1.
            using var device = new Device("A\x10\x20X", "A", "A\x07X", "A", "A", "A");
            using var board = await Board(device);

            Assert.Equal("A\x10\x20X", Text(await board.GetFrequencyData()));
            Assert.True(await board.SetFrequencyData(new byte[] { 1, 2, 3 }));
            Assert.Equal("A\x07X", Text(await board.GetPT100Gain()));
            Assert.True(await board.SetPT100Gain(new byte[] { 200, 100 }));
            Assert.True(await board.TurnOnCarrier());
            Assert.True(await board.TurnOffCarrier());
            Assert.Equal(new[] { Frame('T'), Frame('Y', 1, 2, 3), Frame('d'), Frame('c', 200, 100), Frame('X'), Frame('Z') }, device.Received);
        }

        [Fact]
        public async Task ReadsAndWritesEepromDataBlocks()
        {
            // The final "N" refuses the second WriteData header.
            using var device = new Device("A\x01\x02X", "A", "A", "A", "AOK", "AP", "A\x05X", "N");
            using var board = await Board(device);

            Assert.Equal("A\x01\x02X", Text(await board.ReadDataBlock(1, 0x1234, 16)));
            Assert.True(await board.WriteData(1, 0x10, 2, new byte[] { 5, 6 }));
            Assert.Equal("AOK", Text(await board.WriteDataBlock(0, 0x20, 3, new byte[] { 7, 8, 9 })));
            Assert.Equal("AP", Text(await board.WritePageToBuffer(new byte[] { 4 })));
            Assert.Equal("A\x05X", Text(await board.TestChecksum()));
            // A refused header sends no data.
            Assert.False(await board.WriteData(1, 0x10, 2, new byte[] { 5, 6 }));
            // The frames show the layout: ReadDataBlock(1, 0x1234, 16) sends the address low byte
            // first and the length as two bytes (16, 0). Data follows its header as a separate
            // chunk, and WritePageToBuffer sends its byte with no frame.
            Assert.Equal(new[] { Frame('R', 1, 0x34, 0x12, 16, 0), Frame('W', 1, 0x10, 0, 2, 0), "\x05\x06", Frame('W', 0, 0x20, 0, 3, 0), "\x07\x08\x09", "\x04", Frame('C'), Frame('W', 1, 0x10, 0, 2, 0) }, device.Received);
        }

        [Fact]
        public async Task GivesNoResultWhenARequestCantBeSent()
        {
            using var device = new Device();
            using var board = await Board(device);
            // A reset makes every later send fail, so each call below gives its failure value
            // without any reply.
            device.HangUp(true);

            Assert.Null(await board.GetRawCurrentValues());
            Assert.Null(await board.GetCurrentValues());
            Assert.Equal("", await board.GetFirmwareVersion());
            Assert.False(await board.SetPT100Gain(new byte[] { 1 }));
            Assert.Null(await board.ReadDataBlock());
            Assert.False(await board.WriteData(data: new byte[] { 1 }));
            Assert.Null(await board.WriteDataBlock(data: new byte[] { 1 }));
            Assert.Null(await board.TestChecksum());
        }
    }
}
