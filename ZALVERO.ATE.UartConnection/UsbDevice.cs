/*
 * Holds one USB device as listed by a USB connection; ToString gives the description followed by
 * the serial number in parentheses.
 */
namespace ZALVERO.ATE.UartConnection
{
    public class UsbDevice
    {
        public string SerialNumber { get; set; }
        public string Description { get; set; }
        public uint LocationId { get; set; }
        public uint Type { get; internal set; }
        public uint Id { get; internal set; }

        public override string ToString()
        {
            return (Description + "(" + SerialNumber + ")");
        }
    }
}
