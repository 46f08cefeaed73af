/*
 * Provides request/response helpers and short-lived device helpers built on the UART connection
 * types. MessageRequest and DataRequest subscribe to a connection's receive event, send a command,
 * and return the first non-empty reply, or throw once the timeout passes. Both remove their
 * handler in every case. ListUsbDevices, ListSerialDevices and the two Verify overloads each
 * create a fresh connection with new(), use it once and dispose it, so they never touch a
 * connection the caller already holds. The event-argument classes carry received or sent text and
 * bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ZALVERO.ATE.UartConnection
{
    public static class Connection
    {
        /// <summary>
        /// Requires an open connection, else throws InvalidOperationException. Resolves to the
        /// reply, or to null when Send reports false. Throws TimeoutException when no reply arrives
        /// within timeout milliseconds, which is 5000 by default.
        /// </summary>
        public static async Task<string> MessageRequest(this IMessageRequest connection, string command, int timeout = 5000)
        {
            if (connection.IsConnected)
            {
                TaskCompletionSource<string> tcs = new TaskCompletionSource<string>(false);
                void handler(object s, UartMessageEventArgs e)
                {
                    // Whitespace-only messages are skipped, but the returned reply keeps its
                    // surrounding whitespace. TrySetResult keeps only the first reply, so any
                    // later ones are ignored.
                    switch (e.Message.Trim().Length)
                    {
                        case int n when (n > 0):
                            Trace.WriteLine(e.Message);
                            tcs.TrySetResult(e.Message);
                            break;
                    }
                }
                // Subscribed before sending, so a reply that arrives while Send is still running
                // is not missed.
                connection.MessageReceived += handler;
                try
                {
                    switch (await connection.Send(command))
                    {
                        case true:
                            // Whichever task finishes first, the outcome is read from tcs
                            // afterwards rather than from WhenAny.
                            await Task.WhenAny(Task.Delay(timeout), tcs.Task);
                            switch (tcs.Task.IsCompleted)
                            {
                                case true: return tcs.Task.Result;
                                default: throw new TimeoutException("Device Command Timed Out");
                            }

                        default: return null;
                    }
                }
                finally
                {
                    // Runs on success, timeout and exceptions alike, so a finished request leaves
                    // no handler on the connection.
                    connection.MessageReceived -= handler;
                }
            }
            else
            {
                throw new InvalidOperationException("Device Disconnected");
            }
        }

        /// <summary>
        /// Same flow as MessageRequest, but for bytes: the first non-empty DataReceived payload is
        /// returned as is, with no trace output.
        /// </summary>
        public static async Task<byte[]> DataRequest(this IDataRequest connection, byte[] command, int timeout = 5000)
        {
            if (connection.IsConnected)
            {
                TaskCompletionSource<byte[]> tcs = new TaskCompletionSource<byte[]>(false);
                void handler(object s, UartDataEventArgs e)
                {
                    switch (e.Data.Length)
                    {
                        case int n when (n > 0):
                            tcs.TrySetResult(e.Data);
                            break;
                    }
                }
                connection.DataReceived += handler;
                try
                {
                    switch (await connection.Send(command))
                    {
                        case true:
                            await Task.WhenAny(Task.Delay(timeout), tcs.Task);
                            switch (tcs.Task.IsCompleted)
                            {
                                case true: return tcs.Task.Result;
                                default: throw new TimeoutException("Device Command Timed Out");
                            }

                        default: return null;
                    }
                }
                finally
                {
                    connection.DataReceived -= handler;
                }
            }
            else
            {
                throw new InvalidOperationException("Device Disconnected");
            }
        }

        /// <summary>
        /// The temporary connection exists only to enumerate devices and is disposed once the list
        /// is returned.
        /// </summary>
        public static async Task<IEnumerable<UsbDevice>> ListUsbDevices<TConnection>() where TConnection : UsbUartConnection, new()
        {
            using (TConnection device = new TConnection())
            {
                return await device.ListDevices();
            }
        }

        public static IEnumerable<string> ListSerialDevices<TConnection>() where TConnection : SerialUartConnection, new()
        {
            using (TConnection device = new TConnection())
            {
                return device.ListPorts();
            }
        }

        /// <summary>
        /// Connect's result is not checked; the status reports whatever state Connect left. The
        /// device is then disconnected and disposed before the status is returned.
        /// </summary>
        public static async Task<ConnectionStatus> Verify<TDevice>(string serial) where TDevice : IVerifyableConnection, new()
        {
            using (TDevice device = new TDevice())
            {
                await device.Connect(serial);
                ConnectionStatus status = await device.CheckConnection(serial);
                device.Disconnect();
                return status;
            }
        }

        /// <summary>
        /// With a blank address, Connect returns false and CheckConnection returns Unknown. When
        /// the connect attempts fail, the status is Disconnected.
        /// </summary>
        public static async Task<ConnectionStatus> Verify<TDevice>(string address, int port) where TDevice : TcpUartConnection, new()
        {
            using (TDevice device = new TDevice())
            {
                await device.Connect(address, port);
                ConnectionStatus status = await device.CheckConnection(address, port);
                device.Disconnect();
                return status;
            }
        }
    }

    public class UartMessageEventArgs : EventArgs
    {
        public string Message { get; set; }

        public UartMessageEventArgs(string message)
        {
            Message = message;
        }
    }

    public class UartDataEventArgs : EventArgs
    {
        public byte[] Data { get; set; }

        public UartDataEventArgs(byte[] data)
        {
            Data = data;
        }
    }
}
