/*
 * Connects to a radio module interface at 115200 baud, 8N1, with no flow control. It also runs a
 * receiver RSSI test through a text command and packages the reading with its target.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZALVERO.ATE.UartConnection;

namespace ZALVERO.ATE.MKVIIIConnection
{
	public class RssiResult
	{
		public bool HasPassed { get; set; }
		/// <summary>
		/// Error is target minus reading. Example: target 60 and Rssi 55 give 5.
		/// </summary>
		public int Error => Target - Rssi;
		public byte Rssi { get; set; }
		public int Target { get; set; }
		public override string ToString()
		{
			return $"Offset: {Error}, Rssi: {Rssi}, Target: {Target}";
		}
	}

	public class MKVIIIModuleConnection : MKVIIIConnection, IRadioTuneable
	{
		private const string DeviceTypeDescription = "Radio Module Interface";

		public async Task<string> GetModuleSerial()
		{
			// Uses the first listed device, giving null if none is found.
			var response = await ListDevices();
			var device = response.FirstOrDefault();
			if (device != null)
			{
				return device.SerialNumber;
			}
			return null;
		}

		public async override Task<bool> Connect(UsbDevice usb)
		{
			return await Connect(usb, BaudRate.B115200, DataBits.Eight, StopBits.One, Parity.None, FlowControl.None, currentDtr: false, currentRts: false);
		}

		public async Task<RssiResult> TestReceiverRssi(byte f0, byte f1, byte f2, int target)
		{
			var result = new RssiResult();
			// The target is cast to a byte, so 300 is sent as 44, while Target keeps 300.
			string response = await Request($"A{f0},{f1},{f2},{((byte)target)}", 10000);
			response = response.Trim();
			result.HasPassed = response.StartsWith("A");
			if (result.HasPassed || response.StartsWith("N"))
			{
				// 'A' means pass and 'N' means fail, but both carry hex fields 2 and 3; any other
				// reply leaves Rssi and Target at 0.
				var split = response.Substring(1).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				result.Rssi = ParseHexPair(split[2], split[3]);
				result.Target = target;
			}
			return result;
		}

		private byte ParseHexPair(string hex1, string hex2)
		{
			// Both hex fields must match, or the reading is 0. Example: "1F","1F" gives 31.
			if (hex1 != hex2)
			{
				return 0;
			}
			return byte.Parse(hex1, NumberStyles.HexNumber);
		}

		protected override Task<bool> VerifyDeviceConnection()
		{
			return Task.FromResult(IsConnected);
		}

		protected override bool VerifyUsbDeviceDescription(string description)
		{
			// A USB device is accepted only if its description contains "Radio Module Interface".
			return description.Contains(DeviceTypeDescription);
		}

	}
}
