/*
 * Text link: each received message raises MessageReceived; Send reports whether a string went out.
 */
using System;
using System.Threading.Tasks;

namespace ZALVERO.ATE.UartConnection
{
    public interface IMessageRequest
    {
        event EventHandler<UartMessageEventArgs> MessageReceived;

        bool IsConnected { get; }

        Task<bool> Send(string message);
    }
}
