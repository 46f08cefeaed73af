using FTD2XX_NET;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static FTD2XX_NET.FTDI;

namespace ZALVERO.ATE.UartConnection
{
    /// <summary>
    /// Cast straight to ushort for SetFlowControl, so these values must match the driver's
    /// flow-control constants.
    /// </summary>
    public enum FlowControl : ushort
    {
        None = 0x0000,
        RtsCts = 0x0100,
        DtrDsr = 0x0200,
        XonXoff = 0x0400,
    }

    /// <summary>
    /// Cast to uint for SetBaudRate. Connect also keeps it as the rate that Resume restores.
    /// </summary>
    public enum BaudRate : uint
    {
        B9600 = 9600,
        B19200 = 19200,
        B57600 = 57600,
        B115200 = 115200,
        B187500 = 187500
    }

    /// <summary>
    /// Cast to byte for SetDataCharacteristics, so the values must match the driver's word-length
    /// constants.
    /// </summary>
    public enum DataBits : byte
    {
        Seven = 7,
        Eight = 8
    }

    /// <summary>
    /// Passed as a raw byte to the driver. The values are its stop-bit codes, not a count of bits.
    /// </summary>
    public enum StopBits : byte
    {
        One = 0,
        Two = 2
    }

    /// <summary>
    /// Cast to byte for SetDataCharacteristics; the values match the driver's parity codes.
    /// </summary>
    public enum Parity : byte
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4,
    }

    /// <summary>
    /// CheckConnection returns Unknown only for a null or whitespace serial.
    /// </summary>
    public enum ConnectionStatus
    {
        Unknown = 0,
        Connected = 1,
        Disconnected = 2,
        IncorrectDevice = 3
    }

    /// <summary>
    /// A High Level interface that exposes UART and data connections over FTDI USB.
    /// This library provides a threaded means of sending UART commands and reading serial port replies.
    /// On a separate thread, the serial port is also polled for data input that is received unsolicted or
    /// asynchonously (as with many devices driving the sugar).
    /// 
    /// </summary>
    public abstract class UsbUartConnection : IMessageRequest, IDataRequest, IVerifyableConnection
    {
        public event EventHandler<UartMessageEventArgs> MessageReceived;
        public event EventHandler<UartMessageEventArgs> MessageSent;
        public event EventHandler<UartDataEventArgs> DataReceived;
        /// <summary>
        /// Volatile because the listen loop reads it from another thread. Suspend clears it so the
        /// poller takes no bytes while the pins are in bit mode.
        /// </summary>
        public volatile bool ListenEnabled = true;

        public string ResponseMessageTerminator { get; set; }
        /// <summary>
        /// False after Dispose, because Dispose sets Ftdi to null.
        /// </summary>
        public bool IsConnected { get { return (Ftdi != null && Ftdi.IsOpen); } }

        private FTDI Ftdi { get; set; }
        private uint StartingBaudRate;
        private CancellationTokenSource TokenSource { get; set; }
        private byte[] SendBuffer { get; set; }
        private string ReceiveBuffer { get; set; }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public UsbUartConnection(string responseMessageTerminator = "\r\n")
        {
            Ftdi = new FTDI();
            ReceiveBuffer = "";
            ResponseMessageTerminator = responseMessageTerminator;
        }

        /// <summary>
        /// Gets a list of FTDI devices currently connected to the system.
        /// </summary>
        /// <returns>Returns a list of USB devices</returns>
        public async Task<IEnumerable<UsbDevice>> ListDevices()
        {
            // Driver calls block, so enumeration runs on the thread pool.
            return await Task.Run(() =>
            {
                uint count = 0;
                List<UsbDevice> list = new List<UsbDevice>();
                if (Ftdi.GetNumberOfDevices(ref count) == FT_STATUS.FT_OK)
                {
                    try
                    {
                        // Sized from the count just queried. If the query fails, an empty list is
                        // returned.
                        FT_DEVICE_INFO_NODE[] devices = new FT_DEVICE_INFO_NODE[count];
                        if (Ftdi.GetDeviceList(devices) == FT_STATUS.FT_OK)
                        {
                            foreach (var device in devices)
                            {
                                Trace.WriteLine("- Id: " + device.ID + ", Loc: " + device.LocId + ", Type: " + device.Type
                                    + ", Device: " + device.Description + " (" + device.SerialNumber + ")");
                                // Skips nodes whose location and ID are both zero or whose type is
                                // unknown. The subclass then filters by description.
                                if (device.LocId + device.ID > 0 && device.Type != FT_DEVICE.FT_DEVICE_UNKNOWN &&
                                    VerifyUsbDeviceDescription(device.Description))
                                {
                                    list.Add(new UsbDevice()
                                    {
                                        SerialNumber = device.SerialNumber,
                                        Description = device.Description,
                                        LocationId = device.LocId,
                                        Id = device.ID,
                                        Type = (uint)device.Type
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors are only logged; devices already added are still returned.
                        Trace.WriteLine("Error enumerating FTDI Devices: ", e.Message);
                        Trace.WriteLine("Ftdi Exception: " + e.GetType().ToString());
                    }
                }

                return list;
            });
        }

        /// <summary>
        /// Verifies that description is correct for this type of UsbUartConnection
        /// </summary>
        /// <param name="description">string containing the device description</param>
        /// <returns>True if the description is valid for this class</returns>
        protected abstract bool VerifyUsbDeviceDescription(string description);

        protected abstract Task<bool> VerifyDeviceConnection();

        public abstract Task<bool> Connect(string serial);

        public abstract Task<bool> Connect(UsbDevice usb);

        /// <summary>
        /// Checks the current connection if serial number
        /// exists in currently connected devices.
        /// </summary>
        /// <param name="serial">Serial number to check</param>
        /// <returns>True if this SN is connected</returns>
        public async Task<ConnectionStatus> CheckConnection(string serial)
        {
            var status = ConnectionStatus.Unknown;
            if (!string.IsNullOrWhiteSpace(serial))
            {
                if (IsConnected)
                {
                    // A device other than the one asked for is open.
                    Ftdi.GetSerialNumber(out string openSerial);
                    var detected = openSerial == serial && await VerifyDeviceConnection();
                    status = detected 
                        ? ConnectionStatus.Connected 
                        : ConnectionStatus.IncorrectDevice;
                }
                else
                {
                    status = ConnectionStatus.Disconnected;
                }
            }

            return status;
        }
        
        public async Task<bool> Connect(UsbDevice usb, BaudRate baud, DataBits dataBits, StopBits stopBits, Parity parity, FlowControl flow, byte xOn = 0, byte xOff = 0, bool currentDtr = false, bool currentRts = false)
        {
            TokenSource = new CancellationTokenSource();
            // Stored before opening so Resume can return to this rate after Suspend has switched
            // to 9600.
            StartingBaudRate = (uint)baud;

            if (usb == null)
                return false;

            // Falls back to the location ID when no serial number is known.
            FT_STATUS rc = string.IsNullOrEmpty(usb.SerialNumber) 
                ? Ftdi.OpenByLocation(usb.LocationId) 
                : Ftdi.OpenBySerialNumber(usb.SerialNumber);
            if (rc == FT_STATUS.FT_OK)
            {
                Ftdi.SetBaudRate((uint)baud);
                Ftdi.SetFlowControl((ushort)flow, xOn, xOff);
                Ftdi.SetDataCharacteristics((byte)dataBits, (byte)stopBits, (byte)parity);
                Ftdi.SetDTR(currentDtr);
                Ftdi.SetRTS(currentRts);
                // Drops stale received bytes before the listener starts, so the first DataReceived
                // holds only fresh data.
                Ftdi.Purge((int)FT_PURGE.FT_PURGE_RX);
                // Read and write timeouts, in milliseconds; they bound how long Read and Write can
                // block.
                Ftdi.SetTimeouts(1000, 1000);

                await Task.Delay(100);
                
                // The listen loop is started but not awaited. It runs until Disconnect or Dispose
                // cancels TokenSource.
                _ = ListenAsync();
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Purges receive and transmit buffers in the driver 
        /// Note, this could write something on the data stream...
        /// </summary>
        /// <returns>True if it was successful</returns>
        public bool Purge()
        {
            // 1 purges the receive buffer and 2 the transmit buffer. Transmit is purged only if
            // the receive purge succeeded.
            FT_STATUS ret = Ftdi.Purge((int)FT_PURGE.FT_PURGE_RX);
            if (ret == FT_STATUS.FT_OK)
                ret = Ftdi.Purge(2);

            return ret == FT_STATUS.FT_OK;
        }

        public bool Suspend(byte mask = 0xFD)
        {
            // Listening stops before the mode changes. It is turned back on only if a step fails,
            // and the baud rate may already be 9600 by then.
            ListenEnabled = false;
            // Mode 1 is asynchronous bit-bang, and mask bits set to 1 make those pins outputs.
            // With the default 0xFD, every pin except bit 1 is an output.
            if (SetBaudRate((uint)BaudRate.B9600) && SetBitMode(mask, 1))
            {
                // In bit-bang mode a written byte sets the output pins. A single zero byte drives
                // them all low.
                Send(new byte[1]);
                return true;
            }
            ListenEnabled = true;
            return false;
        }

        public bool Resume()
        {
            // Mode 0 resets to serial operation. Purging both buffers (3) discards anything
            // collected while suspended. Listening resumes only after all three steps succeed;
            // otherwise it stays off.
            if (SetBitMode(0xDF, 0) && SetBaudRate(StartingBaudRate) && Ftdi.Purge(3) == FT_STATUS.FT_OK)
            {
                uint available = 0;
                Ftdi.GetRxBytesAvailable(ref available);
                Trace.WriteLine("Buffer Size: " + available);

                ListenEnabled = true;
                return true;
            }

            return false;
        }
	
        /// <summary>
        /// Thread-ed listen for uart traffic
        /// </summary>
        /// <returns></returns>
        private async Task ListenAsync()
        {
            // Cancellation is checked only here, on the token of the Connect that started this loop,
            // not of a later one. A stop can therefore take up to one read plus a 100 ms delay.
            CancellationToken token = TokenSource.Token;
            while (!token.IsCancellationRequested)
            {
                if (ListenEnabled)
                {
                    var data = await ReadAsync(token);

                    if (data != null)
                    {
                        // The array may be empty if the driver delivered fewer bytes than it
                        // reported, even none.
                        DataReceived?.Invoke(this, new UartDataEventArgs(data));

                        // Each message ends with ResponseMessageTerminator; what follows the last
                        // one waits in ReceiveBuffer for the next read.
                        ReceiveBuffer += Encoding.UTF8.GetString(data);
                        int end;
                        while ((end = ReceiveBuffer.IndexOf(ResponseMessageTerminator, StringComparison.Ordinal)) >= 0)
                        {
                            NewDataReceived(ReceiveBuffer.Substring(0, end));
                            ReceiveBuffer = ReceiveBuffer.Substring(end + ResponseMessageTerminator.Length);
                        }
                    }
                }

                // The 100 ms poll interval also applies while listening is disabled.
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Asynchrously Read a message from the device
        /// </summary>
        /// <param name="token">A token that can be used for asyncrhonous cancellation</param>
        /// <returns>The bytes read from serial port.</returns>
        private async Task<byte[]> ReadAsync(CancellationToken token)
        {
            return await Task.Run(() =>
            {
                uint available = 0;
                uint output = 0;
                // Returns null when nothing is queued or the status query fails.
                if (Ftdi.GetRxBytesAvailable(ref available) == FT_STATUS.FT_OK && available > 0)
                {
                    byte[] buffer = new byte[available];
                    Ftdi.Read(buffer, (uint)buffer.Length, ref output);

                    // Trimmed to the count actually read, because Read can return fewer bytes when
                    // the 1000 ms timeout expires.
                    return buffer.Take((int)output).ToArray();
                }

                return null;
            }, token);
        }

        /// <summary>
        /// Sends a message to the device, UTF8 encoded
        /// </summary>
        /// <param name="data">The message to write.</param>
        public async Task<bool> Send(string data)
        {
            // MessageSent is raised only when every encoded byte was written, and it carries the
            // original string.
            var sent = await Send(Encoding.UTF8.GetBytes(data));
            if (sent && MessageSent != null)
            {
                MessageSent.Invoke(this, new UartMessageEventArgs(data));
            }

            return sent;
        }

        /// <summary>
        /// data must not be null. A partial write returns false even though the bytes that were
        /// sent stay sent.
        /// </summary>
        public async Task<bool> Send(byte[] data)
        {
            return await Task.Run(() =>
            {
                uint transferred = 0;
                if (Ftdi.Write(data, data.Length, ref transferred) == FT_STATUS.FT_OK &&
                    transferred == data.Length)
                {
                    return true;
                }

                return false;
            });
        }

        private void NewDataReceived(string data)
        {
            if (MessageReceived != null)
                MessageReceived.Invoke(this, new UartMessageEventArgs(data));
        }

        public async Task<byte[]> ReadFtdiUserArea()
        {
            return await Task.Run(() =>
            {
                uint result = 0, output = 0;
                // All 128 bytes are always returned; bytes the driver did not fill stay zero.
                // Driver statuses are ignored.
                byte[] buffer = new byte[128];
                
                Ftdi.EEUserAreaSize(ref result);
                Ftdi.EEReadUserArea(buffer, ref output);

                return buffer;
            });
        }

        public void Disconnect()
        {
            // Requires a prior Connect, where TokenSource is created. Cancelling first stops the
            // poller before the handle closes.
            TokenSource.Cancel();
            Ftdi.Close();
        }

        public bool SetBitMode(byte mask, byte mode)
        {
            FT_STATUS rc = Ftdi.SetBitMode(mask, mode);
            return (rc == FT_STATUS.FT_OK);
        }

        /// <summary>
        /// Null means the port is not connected or the driver call failed, as distinct from all
        /// pins reading 0.
        /// </summary>
        public byte? GetPins()
        {
            if (IsConnected)
            {
                byte states = 0;
                FT_STATUS rc = Ftdi.GetPinStates(ref states);
                if (rc == FT_STATUS.FT_OK)
                    return states;
            }

            return null;
        }

        /// <summary>
        /// Sets the RTS pin high or low
        /// </summary>
        /// <param name="setPin"></param>
        /// <returns></returns>
        public bool SetRts(bool setPin)
        {
            // Returns false without calling the driver when the port is not connected.
            return (IsConnected && Ftdi.SetRTS(setPin) == FT_STATUS.FT_OK);
        }

        /// <summary>
        /// Sets the DTR pin high or low
        /// </summary>
        /// <param name="setPin"></param>
        /// <returns></returns>
        public bool SetDtr(bool setPin)
        {
            return (IsConnected && Ftdi.SetDTR(setPin) == FT_STATUS.FT_OK);
        }

        /// <summary>
        /// Sets the baud rate
        /// </summary>
        /// <param name="baud"></param>
        /// <returns></returns>
        public bool SetBaudRate(uint baud)
        {
            // Used by Suspend and Resume. Returns false when the port is not connected.
            return (IsConnected && Ftdi.SetBaudRate(baud) == FT_STATUS.FT_OK);
        }

        /// <summary>
        /// Checks the type of the device, and then programmes
        /// the EEPROM with the specified Serial Number and description
        /// </summary>
        /// <param name="serial">The serial number to set</param>
        /// <param name="description">The USB description to set</param>
        /// <returns></returns>
        public bool ConfigureEEProm(string serial, string description)
        {
            // Throws InvalidOperationException when the port is not connected and
            // NotSupportedException for unlisted types. Returns false without cycling if the type
            // query fails.
            if (IsConnected)
            {
                FT_DEVICE type = FT_DEVICE.FT_DEVICE_UNKNOWN;
                bool configured = false;

                if (Ftdi.GetDeviceType(ref type) == FT_STATUS.FT_OK)
                {
                    switch (type)
                    {
                        // FT232B
                        case FT_DEVICE.FT_DEVICE_BM:
                            configured = Configure<FT232B_EEPROM_STRUCTURE>(serial, description,
                                s => Ftdi.ReadFT232BEEPROM(s),
                                s => Ftdi.WriteFT232BEEPROM(s));
                            break;
                        // FT232R
                        case FT_DEVICE.FT_DEVICE_232R:
                            configured = Configure<FT232R_EEPROM_STRUCTURE>(serial, description,
                                s => Ftdi.ReadFT232REEPROM(s),
                                s => Ftdi.WriteFT232REEPROM(s));
                            break;
                        // FT2232
                        case FT_DEVICE.FT_DEVICE_2232:
                            configured = Configure<FT2232_EEPROM_STRUCTURE>(serial, description,
                                s => Ftdi.ReadFT2232EEPROM(s),
                                s => Ftdi.WriteFT2232EEPROM(s));
                            break;
                        // FT2232H
                        case FT_DEVICE.FT_DEVICE_2232H:
                            configured = Configure<FT2232H_EEPROM_STRUCTURE>(serial, description,
                                s => Ftdi.ReadFT2232HEEPROM(s),
                                s => Ftdi.WriteFT2232HEEPROM(s));
                            break;
                        // FT232H
                        case FT_DEVICE.FT_DEVICE_232H:
                            configured = Configure<FT232H_EEPROM_STRUCTURE>(serial, description,
                                s => Ftdi.ReadFT232HEEPROM(s),
                                s => Ftdi.WriteFT232HEEPROM(s));
                            break;
                        // FT4232H
                        case FT_DEVICE.FT_DEVICE_4232H:
                            configured = Configure<FT4232H_EEPROM_STRUCTURE>(serial, description,
                                s => Ftdi.ReadFT4232HEEPROM(s),
                                s => Ftdi.WriteFT4232HEEPROM(s));
                            break;
                        // Unknown
                        default:
                            throw new NotSupportedException("Device Type is not currently supported for EEPROM Configuration");
                    }

                    // cycle the port for the change to take affect
                    Ftdi.CyclePort();
                }

                return configured;
            }

            throw new InvalidOperationException("Device is not connected");
        }

        /// <summary>
        /// Writes the structure to the device, and then confirms it was written.
        /// </summary>
        /// <typeparam name="TEepromStructure"></typeparam>
        /// <param name="read"></param>
        /// <param name="write"></param>
        /// <returns></returns>
        private bool Configure<TEepromStructure>(string serial, string description, Func<TEepromStructure, FT_STATUS> read, Func<TEepromStructure, FT_STATUS> write)
            where TEepromStructure : FT_EEPROM_DATA, new()
        {
            try
            {
                TEepromStructure eepData = new TEepromStructure();
                FT_STATUS rc = read(eepData);

                // A blank EEPROM is accepted and given defaults. Otherwise every existing field is
                // kept and only the serial and description change.
                if (rc == FT_STATUS.FT_OK || rc == FT_STATUS.FT_EEPROM_NOT_PROGRAMMED)
                {
                    if (rc == FT_STATUS.FT_EEPROM_NOT_PROGRAMMED)
                    {
                        // Set default values
                        eepData.MaxPower = 300;
                        eepData.VendorID = 0x0403;
                        eepData.ProductID = 0x6001;
                        eepData.SelfPowered = false;
                        eepData.Manufacturer = "-";
                        eepData.RemoteWakeup = false;
                    }

                    eepData.SerialNumber = serial;
                    eepData.Description = description;
                    rc = write(eepData);

                    if (rc == FT_STATUS.FT_OK)
                    {
                        // Reads back into the same object, so the comparison below checks what the
                        // device actually stored.
                        rc = read(eepData);
                        if (rc == FT_STATUS.FT_OK)
                        {
                            if (eepData.Description == description && eepData.SerialNumber == serial)
                            {
                                return true;
                            }
                            else
                            {
                                Trace.WriteLine("EEPROM Data Write Mismatch: " + rc);
                            }
                        }
                        else
                        {
                            Trace.WriteLine("EEPROM Confirmation Read Failed: " + rc);
                        }
                    }
                    else
                    {
                        Trace.WriteLine("EEPROM Write Failed: " + rc);
                    }
                }
                else
                {
                    Trace.WriteLine("EEPROM Read Failed: " + rc);
                }
            }
            catch (FT_EXCEPTION e)
            {
                Trace.WriteLine("EEPROM Configuration Error: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Writes the serial number and description to an FT232B EEPROM
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        private bool ConfigureBM(string serial, string description)
        {
            try
            {
                // Read the EEPROM
                FT232B_EEPROM_STRUCTURE eepData = new FT232B_EEPROM_STRUCTURE();
                FT_STATUS rc = Ftdi.ReadFT232BEEPROM(eepData);

                if (rc == FT_STATUS.FT_OK)
                {
                    eepData.SerialNumber = serial;
                    eepData.Description = description;

                    // Write data
                    rc = Ftdi.WriteFT232BEEPROM(eepData);
                    if (rc == FT_STATUS.FT_OK)
                    {
                        return true;
                    }
                    else
                    {
                        Trace.WriteLine("EEPROM Write Failed: " + rc);
                    }
                }
                else
                {
                    Trace.WriteLine("EEPROM Read Failed: " + rc);
                }
            }
            catch (FT_EXCEPTION e)
            {
                Trace.WriteLine("EEPROM Configuration Error: " + e.Message);
            }

            return false;
        }

        #region IDisposable Support

        private bool disposedValue = false;
        
        /// <summary>
        /// Performs un-managed releases
        /// </summary>
        /// <param name="disposing">Set to true, if also disposing managed assets</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Stops the listen loop before the handle is closed.
                    if (TokenSource != null && !TokenSource.IsCancellationRequested)
                    {
                        TokenSource.Cancel();
                    }

                    if (Ftdi != null)
                    {
                        if (Ftdi.IsOpen)
                        {
                            Ftdi.Close();
                        }

                        // Afterwards IsConnected is false, and members that use Ftdi without
                        // checking IsConnected throw.
                        Ftdi = null;
                    }
                }

                disposedValue = true;
            }
        }
      
        /// <summary>
        /// Allows object to be disposed of 
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }

        #endregion
    }
}
