using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALVERO.ATE.Tests
{
    /// <summary>
    /// The device at the far end of the cable, on a TCP port of 127.0.0.1: it keeps each chunk it
    /// receives and answers it with the next of its replies. Bytes are Latin-1 characters.
    /// </summary>
    public sealed class Device : IDisposable
    {
        private readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly ConcurrentQueue<string> Replies;
        private NetworkStream Stream;

        public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();
        public int Port => ((IPEndPoint)Listener.LocalEndpoint).Port;

        public Device(params string[] replies)
        {
            Replies = new ConcurrentQueue<string>(replies);
            Listener.Start();
            _ = Serve();
        }

        private async Task Serve()
        {
            var buffer = new byte[4096];
            while (true)
            {
                using var client = await Listener.AcceptTcpClientAsync();
                Stream = client.GetStream();
                try
                {
                    int read;
                    while ((read = await Stream.ReadAsync(buffer)) > 0)
                    {
                        Received.Enqueue(Encoding.Latin1.GetString(buffer, 0, read));
                        if (Replies.TryDequeue(out var reply))
                            Send(reply);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        public void Send(string data) => Stream.Write(Encoding.Latin1.GetBytes(data));

        /// <summary>
        /// Hangs up: with reset, at once and with no goodbye, so that every later write to it fails.
        /// </summary>
        public void HangUp(bool reset)
        {
            if (reset)
                Stream.Socket.LingerState = new LingerOption(true, 0);
            Stream.Close();
        }

        public void Dispose() => Listener.Stop();

        /// <summary>
        /// Makes FTD2XX_DEVICES list these entries, "SERIAL,DESCRIPTION,PORT[,LOCID,ID]".
        /// </summary>
        public static void Attach(params string[] entries) => Environment.SetEnvironmentVariable("FTD2XX_DEVICES", string.Join(";", entries));

        public static string Text(byte[] data) => Encoding.Latin1.GetString(data);

        /// <summary>
        /// A 32-byte MKVIII command frame: the command and its parameters, the low byte of their
        /// sum at byte 30 and 'X' at byte 31.
        /// </summary>
        public static string Frame(char command, params byte[] parms)
        {
            var frame = new byte[32];
            frame[0] = (byte)command;
            parms.CopyTo(frame, 1);
            frame[30] = (byte)frame.Sum(b => b);
            frame[31] = (byte)'X';
            return Text(frame);
        }

        public static async Task Until(Func<bool> condition)
        {
            for (int i = 0; i < 50 && !condition(); i++)
                await Task.Delay(100);
        }
    }

    /// <summary>
    /// Collects what the FTDI stand-in traces of one device's line settings.
    /// </summary>
    public sealed class TraceLog : TraceListener
    {
        private readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public TraceLog() => Trace.Listeners.Add(this);

        public override void Write(string message) { }

        public override void WriteLine(string message) => Lines.Enqueue(message);

        public string Settings(int port) => string.Join(";", Lines.Where(l => l.StartsWith($"FTD2XX_NET {port}: ")).Select(l => l.Substring(l.IndexOf(": ") + 2)));

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            base.Dispose(disposing);
        }
    }
}
