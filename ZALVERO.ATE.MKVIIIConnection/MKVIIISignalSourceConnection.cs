/*
 * Opens the signal source at 115200 baud, eight data bits, one stop bit, no parity, XON/XOFF flow
 * control, with DTR and RTS off. It accepts only devices whose description contains
 * DeviceTypeDescription, and adds one text command, T.
 */
using System.Threading;
using System.Threading.Tasks;
using ZALVERO.ATE.UartConnection;

namespace ZALVERO.ATE.MKVIIIConnection
{
	/// <summary>
	/// Signal source connection at 115200 baud using XON/XOFF flow control.
	/// </summary>
	public class MKVIIISignalSourceConnection : MKVIIIConnection, IRadioTuneable
	{
		public const string DeviceTypeDescription = "MK8 Signal Source";

		protected override Task<bool> VerifyDeviceConnection()
		{
			return Task.FromResult(IsConnected);
		}

		public static async Task<bool> WaitForConnection(CancellationToken token)
		{
			// Only devices whose description matches DeviceTypeDescription are waited for.
			return await UsbDeviceDetection.WaitForConnection<MKVIIISignalSourceConnection>("", token, true, new[] { DeviceTypeDescription }, 6000, 500);
		}

		public async Task<bool> SignalTestPacketSend()
		{
			// Request sends "T" between XOn and XOff and waits up to the default 20 seconds.
			string response = await Request("T");

			// A reply with T anywhere in it counts as success.
			return response.Contains("T");
		}

		public async override Task<bool> Connect(UsbDevice usb)
		{
			return await Connect(usb, BaudRate.B115200, DataBits.Eight, StopBits.One, Parity.None, FlowControl.XonXoff, currentDtr: false, currentRts: false);
		}

		protected override bool VerifyUsbDeviceDescription(string description)
		{
			return description.Contains(DeviceTypeDescription);
		}
	}
}
