// Stand-in for FTDI's D2XX driver and its .NET wrapper (FTD2XX_NET), with the devices attached to
// it. The devices are the entries of the environment variable FTD2XX_DEVICES, read at each call:
// "SERIAL,DESCRIPTION,PORT[,LOCID,ID]" separated by ';'. Whatever listens on 127.0.0.1:PORT plays
// the device. Only the members that ZALVERO.ATE.UartConnection calls are here; line settings are
// traced, since a TCP port has no baud rate or pins.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace FTD2XX_NET
{
    public class FTDI
    {
        /// <summary>
        /// The wrapper's FT_STATUS has many more members, with FT_INVALID_HANDLE between FT_OK and
        /// FT_DEVICE_NOT_FOUND, so every status here except FT_OK has a different number than the
        /// real one; only the names can be compared.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_EEPROM_NOT_PROGRAMMED
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_UNKNOWN,
            FT_DEVICE_BM,
            FT_DEVICE_232R,
            FT_DEVICE_2232,
            FT_DEVICE_2232H,
            FT_DEVICE_232H,
            FT_DEVICE_4232H
        }

        public enum FT_PURGE
        {
            FT_PURGE_RX = 1
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint ID;
            public uint LocId;
            public FT_DEVICE Type;
            public string SerialNumber;
            public string Description;
        }

        public class FT_EEPROM_DATA
        {
            public ushort VendorID;
            public ushort ProductID;
            public ushort MaxPower;
            public bool SelfPowered;
            public bool RemoteWakeup;
            public string Manufacturer;
            public string SerialNumber;
            public string Description;
        }

        public class FT232B_EEPROM_STRUCTURE : FT_EEPROM_DATA { }
        public class FT232R_EEPROM_STRUCTURE : FT_EEPROM_DATA { }
        public class FT2232_EEPROM_STRUCTURE : FT_EEPROM_DATA { }
        public class FT2232H_EEPROM_STRUCTURE : FT_EEPROM_DATA { }
        public class FT232H_EEPROM_STRUCTURE : FT_EEPROM_DATA { }
        public class FT4232H_EEPROM_STRUCTURE : FT_EEPROM_DATA { }

        public class FT_EXCEPTION : Exception { }

        private class Device
        {
            public string Entry;
            public int Port;
            public uint LocId;
            public uint ID;
            public string SerialNumber;
            public string Description;
            public FT_EEPROM_DATA Eeprom;
        }

        // The EEPROM written to each entry, for the life of the process.
        private static readonly Dictionary<string, FT_EEPROM_DATA> Written = new Dictionary<string, FT_EEPROM_DATA>();

        private readonly object Gate = new object();
        private TcpClient Client;
        private Device Opened;
        private bool BitBang;
        private byte Mask;
        private byte Pins = 0xFF;

        public bool IsOpen => Client != null;

        private static List<Device> Devices()
        {
            var devices = new List<Device>();
            string[] entries = (Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < entries.Length; i++)
            {
                string[] fields = entries[i].Split(',');
                FT_EEPROM_DATA eeprom;
                lock (Written)
                {
                    Written.TryGetValue(entries[i], out eeprom);
                }
                // An entry with an empty serial has a blank EEPROM until one is written.
                if (eeprom == null && fields[0].Length > 0)
                {
                    eeprom = new FT_EEPROM_DATA { VendorID = 0x0403, ProductID = 0x6001, SerialNumber = fields[0], Description = fields[1] };
                }
                devices.Add(new Device
                {
                    Entry = entries[i],
                    Port = int.Parse(fields[2]),
                    LocId = fields.Length > 3 ? uint.Parse(fields[3]) : (uint)(i + 1),
                    ID = fields.Length > 4 ? uint.Parse(fields[4]) : 0x04036001,
                    SerialNumber = eeprom?.SerialNumber ?? "",
                    Description = eeprom?.Description ?? fields[1],
                    Eeprom = eeprom
                });
            }
            return devices;
        }

        private static void CopyFields(FT_EEPROM_DATA from, FT_EEPROM_DATA to)
        {
            foreach (var field in typeof(FT_EEPROM_DATA).GetFields())
            {
                field.SetValue(to, field.GetValue(from));
            }
        }

        /// <summary>
        /// Runs a call on the open device: FT_DEVICE_NOT_OPENED when none is, FT_IO_ERROR when
        /// the connection to it fails.
        /// </summary>
        private FT_STATUS Do(Action<NetworkStream> call)
        {
            lock (Gate)
            {
                if (Client == null)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                try
                {
                    call(Client.GetStream());
                    return FT_STATUS.FT_OK;
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is InvalidOperationException)
                {
                    return FT_STATUS.FT_IO_ERROR;
                }
            }
        }

        private FT_STATUS Setting(string text)
        {
            return Do(s => Trace.WriteLine("FTD2XX_NET " + Opened.Port + ": " + text));
        }

        public FT_STATUS GetNumberOfDevices(ref uint count)
        {
            count = (uint)Devices().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] list)
        {
            List<Device> devices = Devices();
            for (int i = 0; i < list.Length && i < devices.Count; i++)
            {
                // Each node reports FT_DEVICE_232R, where the wrapper reports the chip the driver
                // found, and the nodes carry no Flags or handle.
                list[i] = new FT_DEVICE_INFO_NODE
                {
                    ID = devices[i].ID,
                    LocId = devices[i].LocId,
                    Type = FT_DEVICE.FT_DEVICE_232R,
                    SerialNumber = devices[i].SerialNumber,
                    Description = devices[i].Description
                };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serial)
        {
            return Open(Devices().FirstOrDefault(d => d.SerialNumber == serial));
        }

        public FT_STATUS OpenByLocation(uint location)
        {
            return Open(Devices().FirstOrDefault(d => d.LocId == location));
        }

        private FT_STATUS Open(Device device)
        {
            if (device == null)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            try
            {
                var client = new TcpClient("127.0.0.1", device.Port);
                lock (Gate)
                {
                    Close();
                    Client = client;
                    Opened = device;
                    BitBang = false;
                }
                return FT_STATUS.FT_OK;
            }
            catch (SocketException)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
        }

        public FT_STATUS Close()
        {
            lock (Gate)
            {
                if (Client == null)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                Client.Dispose();
                Client = null;
                return FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS Write(byte[] data, int length, ref uint written)
        {
            FT_STATUS rc = Do(s =>
            {
                if (BitBang)
                    Pins = (byte)((Pins & ~Mask) | (data[length - 1] & Mask));
                else
                    s.Write(data, 0, length);
            });
            written = rc == FT_STATUS.FT_OK ? (uint)length : 0;
            return rc;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint available)
        {
            int count = 0;
            FT_STATUS rc = Do(s => count = Client.Available);
            available = (uint)count;
            return rc;
        }

        /// <summary>
        /// Returns only the bytes already waiting, at once, up to length; the wrapper's Read waits
        /// for length bytes until the read timeout passes, and SetTimeouts here changes nothing.
        /// </summary>
        public FT_STATUS Read(byte[] buffer, uint length, ref uint read)
        {
            int count = 0;
            FT_STATUS rc = Do(s =>
            {
                int wanted = Math.Min((int)length, Client.Available);
                if (wanted > 0)
                    count = s.Read(buffer, 0, wanted);
            });
            read = (uint)count;
            return rc;
        }

        /// <summary>
        /// Only bit 1, the receive buffer, is honoured; the wrapper's FT_PURGE_TX (2) also clears
        /// pending output, and that value is absent from this stub's FT_PURGE.
        /// </summary>
        public FT_STATUS Purge(uint mask)
        {
            return Do(s =>
            {
                if ((mask & 1) != 0)
                    s.ReadExactly(new byte[Client.Available]);
            });
        }

        public FT_STATUS SetBaudRate(uint baud) => Setting("SetBaudRate " + baud);

        public FT_STATUS SetFlowControl(ushort flow, byte xOn, byte xOff) => Setting("SetFlowControl 0x" + flow.ToString("X4") + " " + xOn + " " + xOff);

        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity) => Setting("SetDataCharacteristics " + dataBits + " " + stopBits + " " + parity);

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) => Setting("SetTimeouts " + readTimeout + " " + writeTimeout);

        public FT_STATUS SetRTS(bool enable) => Setting("SetRTS " + enable);

        public FT_STATUS SetDTR(bool enable) => Setting("SetDTR " + enable);

        /// <summary>
        /// Only traced, and the connection stays open; the real call makes the device re-enumerate
        /// on the USB bus.
        /// </summary>
        public FT_STATUS CyclePort() => Setting("CyclePort");

        /// <summary>
        /// Mode 1 is asynchronous bit-bang: written bytes set the pins that mask makes outputs.
        /// Mode 0 is the UART again.
        /// </summary>
        public FT_STATUS SetBitMode(byte mask, byte mode)
        {
            return Do(s =>
            {
                BitBang = mode == 1;
                Mask = mask;
            });
        }

        public FT_STATUS GetPinStates(ref byte pins)
        {
            byte states = 0;
            FT_STATUS rc = Do(s => states = Pins);
            pins = states;
            return rc;
        }

        public FT_STATUS GetSerialNumber(out string serial)
        {
            string opened = "";
            FT_STATUS rc = Do(s => opened = Opened.SerialNumber);
            serial = opened;
            return rc;
        }

        public FT_STATUS GetDeviceType(ref FT_DEVICE type)
        {
            // Any open device reports FT_DEVICE_232R, where the wrapper reads the chip type from
            // the device.
            FT_STATUS rc = Do(s => { });
            type = rc == FT_STATUS.FT_OK ? FT_DEVICE.FT_DEVICE_232R : FT_DEVICE.FT_DEVICE_UNKNOWN;
            return rc;
        }

        private FT_STATUS ReadEeprom(FT_EEPROM_DATA data)
        {
            FT_EEPROM_DATA eeprom = null;
            FT_STATUS rc = Do(s => eeprom = Devices().FirstOrDefault(d => d.Entry == Opened.Entry)?.Eeprom);
            if (rc == FT_STATUS.FT_OK && eeprom == null)
                return FT_STATUS.FT_EEPROM_NOT_PROGRAMMED;
            if (rc == FT_STATUS.FT_OK)
                CopyFields(eeprom, data);
            return rc;
        }

        private FT_STATUS WriteEeprom(FT_EEPROM_DATA data)
        {
            return Do(s =>
            {
                var eeprom = new FT_EEPROM_DATA();
                CopyFields(data, eeprom);
                lock (Written)
                {
                    Written[Opened.Entry] = eeprom;
                }
            });
        }

        public FT_STATUS ReadFT232BEEPROM(FT232B_EEPROM_STRUCTURE data) => ReadEeprom(data);
        public FT_STATUS WriteFT232BEEPROM(FT232B_EEPROM_STRUCTURE data) => WriteEeprom(data);
        public FT_STATUS ReadFT232REEPROM(FT232R_EEPROM_STRUCTURE data) => ReadEeprom(data);
        public FT_STATUS WriteFT232REEPROM(FT232R_EEPROM_STRUCTURE data) => WriteEeprom(data);
        public FT_STATUS ReadFT2232EEPROM(FT2232_EEPROM_STRUCTURE data) => ReadEeprom(data);
        public FT_STATUS WriteFT2232EEPROM(FT2232_EEPROM_STRUCTURE data) => WriteEeprom(data);
        public FT_STATUS ReadFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE data) => ReadEeprom(data);
        public FT_STATUS WriteFT2232HEEPROM(FT2232H_EEPROM_STRUCTURE data) => WriteEeprom(data);
        public FT_STATUS ReadFT232HEEPROM(FT232H_EEPROM_STRUCTURE data) => ReadEeprom(data);
        public FT_STATUS WriteFT232HEEPROM(FT232H_EEPROM_STRUCTURE data) => WriteEeprom(data);
        public FT_STATUS ReadFT4232HEEPROM(FT4232H_EEPROM_STRUCTURE data) => ReadEeprom(data);
        public FT_STATUS WriteFT4232HEEPROM(FT4232H_EEPROM_STRUCTURE data) => WriteEeprom(data);

        /// <summary>
        /// The user area is blank: it holds no bytes.
        /// </summary>
        public FT_STATUS EEUserAreaSize(ref uint size)
        {
            size = 0;
            return Do(s => { });
        }

        public FT_STATUS EEReadUserArea(byte[] buffer, ref uint read)
        {
            read = 0;
            return Do(s => { });
        }
    }
}
