/*
 * Disposable connection chosen by serial number; CheckConnection tells open, missing and
 * wrong-device cases apart.
 */
using System;
using System.Threading.Tasks;

namespace ZALVERO.ATE.UartConnection
{
    public interface IVerifyableConnection : IDisposable
    {
        Task<bool> Connect(string serial);
        Task<ConnectionStatus> CheckConnection(string serial);
        void Disconnect();
    }
}
