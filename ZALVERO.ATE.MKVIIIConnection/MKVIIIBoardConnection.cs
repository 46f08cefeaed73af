/*
 * Opens the board's USB serial link at 187500 baud, eight data bits, one stop bit, no parity,
 * XON/XOFF flow control, with DTR and RTS off. A device is accepted when its description contains
 * any entry of DeviceDescriptions. WaitForConnection passes those same entries to
 * UsbDeviceDetection.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZALVERO.ATE.UartConnection;

namespace ZALVERO.ATE.MKVIIIConnection
{
	/// <summary>
	/// Board connection at 187500 baud using XON/XOFF flow control.
	/// </summary>
	public class MKVIIIBoardConnection : MKVIIIConnection, IRadioTuneable
	{
		public const string ProgrammedDiscription = "Selmetra USB";
		public static readonly string[] DeviceDescriptions = new[]
		{ 
			"Unprogrammed Device",
			"Selmetra USB"
			,"USB <-> Serial"
			,"0107-04095"
		};
		public static async Task<bool> WaitForConnection(CancellationToken token)
		{
			return await UsbDeviceDetection.WaitForConnection<MKVIIIBoardConnection>("", token, true, DeviceDescriptions, 6000, 500);
		}

		public async override Task<bool> Connect(UsbDevice usb)
		{
			return await Connect(usb, BaudRate.B187500, DataBits.Eight, StopBits.One, Parity.None, FlowControl.XonXoff, currentDtr: false, currentRts: false);
		}
		

		protected override bool VerifyUsbDeviceDescription(string description)
		{
			// A device reporting an empty description is also accepted.
			return DeviceDescriptions.Any(d => description.Contains(d))
				|| description.Contains(ProgrammedDiscription)
				|| string.IsNullOrEmpty(description);
		}

		protected override Task<bool> VerifyDeviceConnection()
		{
			// No command is sent here, so a silent board still passes as long as the port reports
			// IsConnected.
			return Task.FromResult(IsConnected);
		}
	}
}
