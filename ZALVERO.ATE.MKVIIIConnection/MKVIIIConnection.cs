/*
 * Talks to the device over the inherited USB UART link using two command styles. Text commands are
 * wrapped between XOn and XOff, and most count as successful when the reply contains the command's
 * letter. Binary commands go out as 32-byte frames: a command byte, then parameters, then an 8-bit
 * checksum at index 30 and 'X' at index 31. Binary replies are mostly accepted only when they
 * start with 'A' and end with 'X'. Every public binary method except TestChecksum calls Purge
 * before sending, and writes send a framed header followed by raw data through WritePageToBuffer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZALVERO.ATE.UartConnection;

namespace ZALVERO.ATE.MKVIIIConnection
{
	public abstract class MKVIIIConnection : UsbUartConnection
	{
		/// <summary>
		/// Control characters that bracket every text command in Request(string).
		/// </summary>
		public const char XOn = (char)0x11;
		public const char XOff = (char)0x13;

		public MKVIIIConnection()
			: base("\0")
		{
        }

		/// <summary>
		/// Wraps the serial number in a UsbDevice and defers to the Connect(UsbDevice) overload,
		/// which derived classes can override to set line settings.
		/// </summary>
		public override async Task<bool> Connect(string serialNumber)
        {
			return await Connect(new UsbDevice { SerialNumber = serialNumber });
        }
		/// <summary>
		/// Text command "C"; this is separate from the binary 'C' frame sent by GetCurrentValues.
		/// </summary>
		public async Task<bool> RadioOn()
		{
			string result = await Request("C");

			return result.Contains("C");
		}

		public async Task<bool> RadioOff()
		{
			string result = await Request("X");

			return result.Contains("X");
		}

		/// <summary>
		/// Only a reply containing "Data" is parsed into channel values; any other reply gives
		/// null.
		/// </summary>
		public async Task<Series4000Data> SensorsOnData()
		{
			string result = await Request("D");
			      
			if (result.Contains("Data"))
			{
				return new Series4000Data(result);
			}

			return null;
		}

		public async Task<bool> EnablePacketSend()
		{
			string result = await Request("P");

			return result.Contains("P");
		}
		
		public async Task<bool> SensorsOff()
		{
			string result = await Request("L");

			return result.Contains("L");
		}

		public async Task<bool> EnableModulePacketSend()
		{
			string result = await Request("M");

			return result.Contains("M");
		}

		public async Task<bool> DisableModulePacketSend()
		{
			string result = await Request("O");

			return result.Contains("O");
		}

		public async Task<bool> SendRadioSettings(byte f0, byte f1, byte f2, byte power)
		{
			string result = await Request($"R{f0},{f1},{f2},{power}");

			return result.Contains("R");
		}

		public async Task<bool> SaveRadioSettings(byte f0, byte f1, byte f2, byte power)
		{
			// Saving uses a 65000 ms timeout instead of the 20000 ms default, so the caller may
			// wait over a minute.
			string result = await Request($"F{f0},{f1},{f2},{power}", 65000);

			return result.Contains("F");
		}

		public async Task<bool> SetupDevice(byte activeChannels = 1, byte channel0 = 0, byte channel1 = 0, byte channel2 = 0, byte channel3 = 0,
												byte settle0 = 0, byte settle1 = 0, byte settle2 = 0, byte settle3 = 0, byte frequencyCode = 7)
		{
			// With all defaults this sends "S1,0,0,0,0,0,0,0,0,0,7"; the tenth field is always 0.
			string result = await Request($"S{activeChannels},{channel0},{channel1},{channel2},{channel3},{settle0},{settle1},{settle2},{settle3},0,{frequencyCode}");

			return result.Contains("S");
		}

		public async Task<List<byte>> GetRawCurrentValues()
		{
			Purge();
			var result = await Request((byte)'e');
			// The reply must start with 'A' and end with 'X'; the whole frame, markers included,
			// is returned as a list.
			if(result != null && result[0] == 'A' && result[result.Length - 1] == 'X')
            {
				
				return result.ToList();
            }
			return null;
		}

		public async Task<List<int>> GetCurrentValues()
		{
			Purge();
			var result = await Request((byte)'C');
			if (result != null && result[0] == 'A' && result[result.Length - 1] == 'X')
			{
				List<int> currentValues = new List<int>();
				// result[1] is the index of the last pair's low byte, and each value is
				// little-endian. Example: result[1]=4 with bytes 0x10,0x02,0x05,0x00 at indexes 2
				// to 5 gives 528 and 5.
				for(int i = 2; i <= result[1]; i += 2)
                {
					currentValues.Add(result[i] + (result[i + 1] << 8));
                }

				return currentValues;
			}
			return null;
		}

		public async Task<string> GetFirmwareVersion()
		{
			Purge();
			byte[] result = await Request((byte)'V');

			// The version text is returned only if its frame checksum matches; otherwise an empty
			// string comes back.
			return CheckMk8Result(result);
		}

		public async Task<byte[]> GetFrequencyData()
		{
			Purge();
			byte[] result = await Request((byte)'T');
			if (result != null && result[0] == 'A' && result[result.Length - 1] == 'X')
			{
				return result;
			}
			return null;
		}

		public async Task<bool> SetFrequencyData(byte[] args)
		{
			Purge();
			// The Y frame waits up to 8000 ms, plus a fixed 1 s pause inside Request, and only a
			// leading 'A' is checked.
			byte[] result = await Request((byte)'Y', timeout:8000, parms:args);
			if(result != null && result[0] == 'A')
            {
				return true;
            }
			return false;
		}
		public async Task<byte[]> GetPT100Gain()
		{
			Purge();
			return await Request((byte)'d');
		}

		public async Task<bool> SetPT100Gain(byte[] args)
		{
			Purge();
			byte[] result = await Request((byte)'c', timeout: 8000, parms: args);

			if(result != null && result[0] == 'A')
            {
				return true;
            }
			return false;
		}

		public async Task<bool> TurnOffCarrier()
		{
			Purge();
			byte[] result = await Request((byte)'Z', timeout: 8000);
			// Any non-null reply counts as success; its content is not inspected.
			if (result != null)
			{
				return true;
			}
			return false;
		}
		public async Task<bool> TurnOnCarrier()
		{
			Purge();
			byte[] result = await Request((byte)'X', timeout: 8000);
			if (result != null)
			{
				return true;
			}
			return false;
		}

		public async Task<byte[]> ReadDataBlock(byte eeprom = 0, int startAddress = 0, int length = 0)
		{
			Purge();
			// Address and length are sent low byte then high byte, and bits above 16 are dropped.
			// Example: startAddress 0x1234 becomes 0x34, 0x12.
			var result = await Request(0x52, parms: new byte[] { eeprom, (byte)(startAddress & 0xFF), (byte)((startAddress & 0xFF00) >> 8), (byte)(length & 0xFF), (byte)((length & 0xFF00) >> 8) });
			if (result == null) { return null; }
			// The caller gets a fresh array, not the one returned by DataRequest.
			var copy = new byte[result.Length];
			for (int i = 0; i < result.Length; ++i) { copy[i] = result[i]; }
			return copy;
		}

		public async Task<bool> WriteData(byte eeprom = 0, int startAddress = 0, int length = 0, byte[] data = null)
		{
			Purge();
			var result = await Request(0x57, timeout: 8000, parms: new byte[] { eeprom, (byte)(startAddress & 0xFF), (byte)((startAddress & 0xFF00) >> 8), (byte)(length & 0xFF), (byte)((length & 0xFF00) >> 8) });
			// Once the header is acknowledged, the data follows it raw, as in WriteDataBlock.
			if (data != null && result != null && result[0] == 'A') { result = await WritePageToBuffer(data); }
			// Success depends on the last reply: the data reply if data was sent, otherwise the
			// header reply.
			return result != null && result[0] == 'A';
		}

		public async Task<byte[]> WriteDataBlock(byte eeprom = 0, int startAddress = 0, int length = 0, byte[] data = null)
		{
			Purge();
			var result = await Request(0x57, timeout: 8000, parms: new byte[] { eeprom, (byte)(startAddress & 0xFF), (byte)((startAddress & 0xFF00) >> 8), (byte)(length & 0xFF), (byte)((length & 0xFF00) >> 8) });
			// Unlike WriteData, the data goes out whatever the header reply was, and only the data
			// reply is returned.
			var reply = await WritePageToBuffer(data);
			if (reply == null) { return null; }
			var copy = new byte[reply.Length];
			for (int i = 0; i < reply.Length; ++i) { copy[i] = reply[i]; }
			return copy;
		}

		public async Task<byte[]> WritePageToBuffer(byte[] data)
        {
			Purge();
			// The data is sent as-is, with no command byte, checksum or 'X', and waits up to 10000
			// ms.
			byte[] result = await WriteToBuffer(data, 10000);
			if (result == null) { return null; }
			var copy = new byte[result.Length];
			for (int i = 0; i < result.Length; ++i) { copy[i] = result[i]; }
			return copy;
        }

		public async Task<byte[]> TestChecksum()
        {
			// 0x43 is 'C', so this sends the same frame as GetCurrentValues but skips Purge and
			// frame checks.
			var result = await Request(0x43);
			if (result == null) { return null; }
			var copy = new byte[result.Length];
			for (int i = 0; i < result.Length; ++i) { copy[i] = result[i]; }
			return copy;
        }

		protected async Task<string> Request(string command, int timeout = 20000)
        {
			// Example: "C" goes out as 0x11, 'C', 0x13.
			return await this.MessageRequest(XOn + command + XOff, timeout);
        }

		protected async Task<byte[]> Request(byte command, int messageLength = 32, int timeout = 20000, byte[] parms = null)
		{
			// Indexes 30 and 31 are written unconditionally, so messageLength must be at least 32.
			var message = new byte[messageLength];
			message[0] = command;

			if (parms != null)
            {
				// Parameters start at index 1; any that reach index 30 or 31 are overwritten by
				// the checksum and 'X'.
				for(int i = 1; i <= parms.Length && i < message.Length; i++)
                {
					message[i] = parms[i - 1];
                }
            }
			// Indexes 30 and 31 are still zero here, so only the command and parameters are
			// summed, keeping the low 8 bits. Example: 'V' (86) with no parameters stores 86.
			int chksum = message.Sum(b => (int)b);
			message[30] = (byte)chksum;
			message[31] = (byte)'X';
			byte[]  result = await this.DataRequest(message, timeout);
			
			// 0x59 is 'Y' (SetFrequencyData), which gets an extra 1 s pause after its reply.
			if(command == 0x59)
            {
				await Task.Delay(1000);
			}
			return result;
		}

		protected async Task<byte[]> WriteToBuffer(byte[] message, int timeout = 20000)
        {
			return await this.DataRequest(message, timeout);
		}

		private string CheckMk8Result(byte[] data)
		{
			if (data != null && data[0] == 'A' && data[data.Length - 1] == 'X')
			{
				// The 16-bit checksum sits just before 'X', high byte first. Example: for a
				// 10-byte reply, bytes 1 to 5 are summed and compared with bytes 7 and 8, while
				// byte 6 is not used.
				int checksum = data[data.Length - 3] << 8;
				byte lowByte = data[data.Length - 2];
				int datasum = 0;
				for(int i = 1; i < (data.Length - 4); ++i)
                {
					datasum += data[i];
                }

				if(datasum == (checksum + lowByte))
                {
					// This keeps bytes 1 to Length-5, which are the bytes that were summed.
					return Encoding.ASCII.GetString(data, 1, data.Length - 5);
				}
				
			}
			else if (data?.Length == 1 && data[0] == 'A')
			{
				// A lone 'A' acknowledgement is passed through as "A" without checksum checks.
				return "A";
			}
			
			// No reply, a bad frame or a bad checksum gives an empty string.
			return "";
		}
	}
}
