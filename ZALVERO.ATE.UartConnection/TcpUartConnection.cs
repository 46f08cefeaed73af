/*
 * Talks to a device over TCP, sending text or bytes and raising both DataReceived and
 * MessageReceived for each chunk it reads. Connect(address, port) resolves the host and tries the
 * endpoint connect up to three times. Connect(IPEndPoint) makes a new TcpClient and cancellation
 * source, then starts ListenAsync without awaiting it. Disconnect cancels and drops both, and the
 * listener ends when the token is cancelled or the peer closes. Sends are refused while
 * IsConnected is false, which also covers the time after Disconnect when CancellationSource is
 * null.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZALVERO.ATE.UartConnection
{
    public abstract class TcpUartConnection : IDisposable, IMessageRequest, IDataRequest
    {
        /// <summary>
        /// Makes every Dispose call after the first a no-op.
        /// </summary>
        private bool disposedValue;

        protected abstract Task<bool> VerifyDeviceConnection();

        public event EventHandler<UartDataEventArgs> DataReceived;
        public event EventHandler<UartDataEventArgs> DataSent;

        public event EventHandler<UartMessageEventArgs> MessageReceived;
        public event EventHandler<UartMessageEventArgs> MessageSent;

        private TcpClient Client { get; set; }
        public CancellationTokenSource CancellationSource { get; set; }

        /// <summary>IsConnected</summary>
        /// <returns>
        /// True = IsConnected, False = Disconncted
        /// </returns>
        public bool IsConnected => Client != null && Client.Connected;

        /// <summary>
        /// The address is tested only for being blank, and port is not used. An open client gives
        /// Connected or IncorrectDevice from VerifyDeviceConnection alone, and no client gives
        /// Disconnected.
        /// </summary>
        public async Task<ConnectionStatus> CheckConnection(string address, int port)
        {
            ConnectionStatus status = ConnectionStatus.Unknown;
            switch (address)
            {
                case string s when string.IsNullOrWhiteSpace(s):
                    break;
                default:
                    switch (IsConnected)
                    {
                        case true:
                            bool detected = await VerifyDeviceConnection();
                            status = (detected ? ConnectionStatus.Connected : ConnectionStatus.IncorrectDevice);
                            break;

                        default:
                            status = ConnectionStatus.Disconnected;
                            break;
                    }
                    break;
            }
            return status;
        }

        /// <summary>Connect</summary>
        /// <returns>
        /// True = Connected, False = Cannot Connect
        /// </returns>
        public async Task<bool> Connect(string address, int port)
        {
            switch (address)
            {
                case string s when !string.IsNullOrWhiteSpace(s):
                    // Each attempt resolves the name again and tries only its first address. A
                    // SocketException is traced and retried, while any other exception leaves the
                    // method. After three failed attempts the result is false.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            IPAddress[] serverAddress = Dns.GetHostAddresses(address);
                            if (serverAddress.Length > 0)
                            {
                                // Connect(IPEndPoint) returns false when a client is already
                                // connected, so calling this on a live connection also ends in
                                // false after three attempts.
                                if (await Connect(new IPEndPoint(serverAddress[0], port)))
                                {
                                    return true;
                                }
                            }
                        }
                        catch (SocketException e)
                        {
                            Trace.WriteLine($"Multimeter connection failed: {e.Message}");
                        }
                    }
                    break;
            }

            return false;
        }

        /// <returns>
        /// True = Connected, False = Cannot Connect
        /// </returns>
        public async Task<bool> Connect(IPEndPoint meterEndPoint)
        {
            if (Client == null || !Client.Connected)
            {
                // A client that dropped or failed to connect is released first.
                Disconnect();
                Client = new TcpClient();
                CancellationSource = new CancellationTokenSource();

                // ConnectAsync throws on failure, so reaching the check below means the connection
                // was made.
                Task connectTask = Client.ConnectAsync(meterEndPoint.Address, meterEndPoint.Port);

                await connectTask;

                if (connectTask.IsCompleted)
                {
                    // Not awaited, so the read loop keeps running in the background after Connect
                    // returns.
                    ListenAsync();
                    return true;
                }
            }

            return false;
        }

        public async Task<bool> Send(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            if (await SendRaw(data))
            {
                MessageSent?.Invoke(this, new UartMessageEventArgs(message));
                return true;
            }
            return false;
        }

        public async Task<bool> Send(byte[] data)
        {
            if (await SendRaw(data))
            {
                // DataSent fires only for byte sends, and MessageSent only for string sends.
                DataSent?.Invoke(this, new UartDataEventArgs(data));
                return true;
            }
            return false;
        }

        private async Task<bool> SendRaw(byte[] data)
        {
            if (IsConnected)
            {
                Task writeTask = Client.GetStream().WriteAsync(data, 0, data.Length, CancellationSource.Token);
                await writeTask;
                return writeTask.IsCompleted;
            }
            return false;
        }

        public void Disconnect()
        {
            // A connection that has already dropped is released too.
            if (Client != null)
            {
                // Cancelling before Close lets the read loop observe the token. A second
                // Disconnect does nothing because Client is then null.
                CancellationSource.Cancel();
                CancellationSource.Dispose();
                CancellationSource = null;

                Client.Close();
                Client = null;
            }
        }

        private async Task ListenAsync()
        {
            NetworkStream clientStream = Client.GetStream();
            // Each read takes at most ReceiveBufferSize bytes, so one reply may arrive as several
            // events.
            byte[] buffer = new byte[Client.ReceiveBufferSize];

            // Disconnect sets CancellationSource to null, so the loop keeps the token of its own
            // connection.
            CancellationToken token = CancellationSource.Token;
            while (IsConnected && !token.IsCancellationRequested)
            {
                // A read of 0 bytes means the peer closed, and ends the connection.
                int bytesRead = await clientStream.ReadAsync(buffer, 0, buffer.Length, token);
                switch (bytesRead)
                {
                    case int n when (n > 0):
                        byte[] response = buffer.Take(bytesRead).ToArray();
                        // The next read waits until subscribers of both events have returned.
                        await Task.Run(() => DataAvailable(response), token);
                        break;
                    default:
                        Disconnect();
                        // Disconnect has already cancelled the token, so this delay ends in
                        // cancellation and the loop exits through that exception.
                        await Task.Delay(100, token);
                        break;
                }
            }
        }

        private void DataAvailable(byte[] data)
        {
            // Both events fire for every chunk: DataReceived first, then MessageReceived with the
            // same bytes decoded as UTF-8.
            DataReceived?.Invoke(this, new UartDataEventArgs(data));
            MessageReceived?.Invoke(this, new UartMessageEventArgs(Encoding.UTF8.GetString(data)));
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // The token source and client are released only when called through Dispose().
                if (disposing)
                {
                    if (CancellationSource != null)
                    {
                        CancellationSource.Dispose();
                        CancellationSource = null;
                    }
                    if (Client != null)
                    {
                        Client.Dispose();
                        Client = null;
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Support
    }
}
