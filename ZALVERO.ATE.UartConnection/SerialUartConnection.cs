/*
 * Talks to a device over a serial port, sending UTF-8 text and raising MessageReceived for each
 * chunk read. Connect configures and opens the port, gives it a fresh cancellation source and
 * starts ListenAsync in the background. Disconnect cancels that source and closes the port, which
 * ends the loop. Subclasses supply the short Connect overload with their port settings, and the
 * device check used by CheckConnection. One SerialPort object is created in the constructor and
 * reused across connects, and Dispose releases it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZALVERO.ATE.UartConnection
{
    public abstract class SerialUartConnection : IVerifyableConnection, IDisposable, IMessageRequest
    {
        /// <summary>
        /// Created in the constructor and never replaced, so the same SerialPort is reopened on
        /// each Connect.
        /// </summary>
        private SerialPort Port { get; set; }
        public CancellationTokenSource CancellationSource { get; set; }
        public event EventHandler<UartMessageEventArgs> MessageReceived;
        public event EventHandler<UartMessageEventArgs> MessageSent;

        public bool IsConnected => Port != null && Port.IsOpen;

        public SerialUartConnection()
        {
            Port = new SerialPort();
            CancellationSource = new CancellationTokenSource();
        }

        public abstract Task<bool> Connect(string port);

        /// <summary>
        /// SerialPort.Open throws if the port cannot be opened, so a failure there surfaces as an
        /// exception rather than as false.
        /// </summary>
        public async Task<bool> Connect(string port, BaudRate baud, System.IO.Ports.Parity parity, System.IO.Ports.StopBits stopBits, DataBits dataBits, Handshake handshake, int timeout)
        {
            Port.PortName = port;
            Port.BaudRate = (int)baud;
            Port.Parity = parity;
            Port.StopBits = stopBits;
            Port.DataBits = (int)dataBits;
            Port.Handshake = handshake;
            Port.ReadTimeout = timeout;

            Port.Open();
            // Disconnect cancels the token, so each connection gets a new one.
            CancellationSource = new CancellationTokenSource();

            await Task.Delay(100);

            // Because of the && short-circuit, ListenAsync starts only when the port is open. It
            // is not awaited, and its Status is read at once. This therefore catches only a
            // listener that faulted before its first await.
            return (IsConnected && ListenAsync().Status != TaskStatus.Faulted);
        }

        public void Disconnect()
        {
            // Cancelling before closing means the IOException raised by the close is seen with the
            // token cancelled, so ListenAsync does not call Disconnect again.
            CancellationSource.Cancel();
            if (Port.IsOpen)
            {
                Port.Close();
            }
        }

        public async Task<bool> Send(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            // MessageSent is raised only after the bytes have been written.
            if (await SendRaw(data))
            {
                MessageSent?.Invoke(this, new UartMessageEventArgs(message));
                return true;
            }
            return false;
        }

        private async Task<bool> SendRaw(byte[] data)
        {
            if (IsConnected)
            {
                Task writeTask = Port.BaseStream.WriteAsync(data, 0, data.Length, CancellationSource.Token);
                await writeTask;
                // Once the await returns without throwing, the task is complete and this is true.
                // A failed or cancelled write throws out of Send instead.
                return writeTask.IsCompleted;
            }
            return false;
        }

        private void DataAvailable(string data)
        {
            MessageReceived?.Invoke(this, new UartMessageEventArgs(data));
        }

        private async Task ListenAsync()
        {
            Stream clientStream = Port.BaseStream;
            // Each read takes at most ReadBufferSize bytes, and each chunk is decoded and
            // delivered on its own. A single reply may therefore reach subscribers in several
            // MessageReceived events.
            byte[] buffer = new byte[Port.ReadBufferSize];
            // The token of the Connect that started this loop, not of a later one.
            CancellationToken token = CancellationSource.Token;

            while (IsConnected && !token.IsCancellationRequested)
            {
                // An IOException while not cancelled means the link is lost, and ends the
                // connection; other errors are traced. The loop keeps reading while the port is
                // open and not cancelled.
                try
                {
                    int bytesRead = await clientStream.ReadAsync(buffer, 0, buffer.Length, token);
                    switch (bytesRead)
                    {
                        case int n when (n > 0):
                            string response = Encoding.UTF8.GetString(buffer.Take(bytesRead).ToArray());
                            // Awaiting the handler run makes the next read wait until subscribers
                            // return.
                            await Task.Run(() => DataAvailable(response), token);
                            break;
                        default:
                            // An empty read is polled again after 100 ms rather than treated as a
                            // closed port.
                            await Task.Delay(100, token);
                            break;
                    }
                }
                catch (System.IO.IOException)
                {
                    if (!token.IsCancellationRequested)
                    {
                        Disconnect();
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message);
                }
            }
        }

        public async Task<ConnectionStatus> CheckConnection(string serial)
        {
            ConnectionStatus status = ConnectionStatus.Unknown;
            // A blank serial gives Unknown, and a closed port gives Disconnected. An open port
            // gives Connected only if its name equals serial and VerifyDeviceConnection succeeds;
            // otherwise it gives IncorrectDevice. For example, asking for COM3 while COM4 is open
            // yields IncorrectDevice without calling VerifyDeviceConnection.
            switch (serial)
            {
                case string s when string.IsNullOrWhiteSpace(s):
                    break;
                default:
                    switch (IsConnected)
                    {
                        case true:
                            // A port other than the one asked for is open.
                            bool detected = Port.PortName == serial && await VerifyDeviceConnection();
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

        protected abstract Task<bool> VerifyDeviceConnection();

        public string[] ListPorts()
        {
            // Lists the port names known to the system, whether or not this instance is connected.
            return SerialPort.GetPortNames();
        }

        public void Dispose()
        {
            Port.Dispose();
        }
    }
}
