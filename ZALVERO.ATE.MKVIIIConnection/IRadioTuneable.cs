/*
 * Declares radio control operations for a tuneable device, each asynchronous and reporting success
 * as a bool.
 */
using System.Threading.Tasks;

namespace ZALVERO.ATE.MKVIIIConnection
{
	public interface IRadioTuneable
	{
		Task<bool> RadioOn();
		Task<bool> RadioOff();
		Task<bool> EnablePacketSend();
		Task<bool> SendRadioSettings(byte f0, byte f1, byte f2, byte power);
		Task<bool> SaveRadioSettings(byte f0, byte f1, byte f2, byte power);
	}
}
