/*
 * Raw byte link: incoming chunks raise DataReceived; Send reports success asynchronously.
 */
using System;
using System.Threading.Tasks;

namespace ZALVERO.ATE.UartConnection
{
    public interface IDataRequest
    {
        event EventHandler<UartDataEventArgs> DataReceived;

        bool IsConnected { get; }

        Task<bool> Send(byte[] message);
    }


}
