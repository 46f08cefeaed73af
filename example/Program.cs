using System;
using System.Linq;
using System.Threading;
using ZALVERO.ATE.MKVIIIConnection;
using ZALVERO.ATE.UartConnection;

// A caller's short use of the MKVIII library: wait for a board, connect to the first one by
// serial, run a few commands and print what each gave.
if (!await MKVIIIBoardConnection.WaitForConnection(CancellationToken.None))
{
	Console.WriteLine("No MKVIII board found.");
	return;
}

UsbDevice board = (await Connection.ListUsbDevices<MKVIIIBoardConnection>()).First();
using var connection = new MKVIIIBoardConnection();
Console.WriteLine($"Connect {board}: {await connection.Connect(board.SerialNumber)}");
Console.WriteLine($"RadioOn: {await connection.RadioOn()}");
Console.WriteLine($"SendRadioSettings(10, 20, 30, 5): {await connection.SendRadioSettings(10, 20, 30, 5)}");
Series4000Data data = await connection.SensorsOnData();
Console.WriteLine($"SensorsOnData: {data?.Channel0} {data?.Channel1} {data?.Channel2} {data?.Channel3}");
Console.WriteLine($"GetFirmwareVersion: {await connection.GetFirmwareVersion()}");
connection.Disconnect();
