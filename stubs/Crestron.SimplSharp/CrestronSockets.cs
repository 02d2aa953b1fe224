// Stands in for the control processor's SDK (Crestron.SimplSharp.CrestronSockets): a TCP client
// that connects, reads and reports its status on background threads.
using System;
using System.Net.Sockets;

namespace Crestron.SimplSharp.CrestronSockets
{
    /// <summary>
    /// Client states, numbered as the control processor numbers them.
    /// </summary>
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT = 0,
        SOCKET_STATUS_WAITING = 1,
        SOCKET_STATUS_CONNECTED = 2,
        SOCKET_STATUS_CONNECT_FAILED = 3,
        SOCKET_STATUS_BROKEN_REMOTELY = 4,
        SOCKET_STATUS_BROKEN_LOCALLY = 5
    }

    /// <summary>
    /// The SDK's SocketStatus has more states than these six, such as link lost and the DNS lookup
    /// states; this stub never reports those.
    /// </summary>
    public class TCPClient
    {
        private readonly string _address;
        private readonly int _port;
        private readonly object _lock = new object();
        private TcpClient _socket;

        public TCPClient(string addressToConnectTo, int portNumber, int bufferSize)
        {
            _address = addressToConnectTo;
            _port = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public event Action<TCPClient, SocketStatus> SocketStatusChange;

        public byte[] IncomingDataBuffer { get; }

        public SocketStatus ClientStatus { get; private set; }

        /// <summary>
        /// Connects with a new socket unless already connected, then calls the callback.
        /// </summary>
        public void ConnectToServerAsync(Action<TCPClient> callback)
        {
            Background.Run(() =>
            {
                if (ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                {
                    var socket = new TcpClient();
                    lock (_lock)
                    {
                        _socket?.Close();
                        _socket = socket;
                    }

                    SetStatus(SocketStatus.SOCKET_STATUS_WAITING);
                    try
                    {
                        socket.Connect(_address, _port);
                        SetStatus(SocketStatus.SOCKET_STATUS_CONNECTED);
                    }
                    catch (Exception)
                    {
                        SetStatus(SocketStatus.SOCKET_STATUS_CONNECT_FAILED);
                    }
                }

                callback(this);
            });
        }

        /// <summary>
        /// Reads once into IncomingDataBuffer and calls the callback with the byte count, 0 when
        /// the connection ended.
        /// </summary>
        public void ReceiveDataAsync(Action<TCPClient, int> callback)
        {
            var socket = _socket;
            Background.Run(() =>
            {
                var count = 0;
                try
                {
                    count = socket.GetStream().Read(IncomingDataBuffer, 0, IncomingDataBuffer.Length);
                }
                catch (Exception)
                {
                }

                if (count == 0 && socket == _socket && ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
                {
                    socket.Close();
                    SetStatus(SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY);
                }

                callback(this, count);
            });
        }

        /// <summary>
        /// In this stub, sending while not connected, or a write that fails, is dropped without a
        /// result. The SDK's SendData returns a SocketErrorCodes value instead.
        /// </summary>
        public void SendData(byte[] data, int count)
        {
            if (ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                return;
            try
            {
                _socket.GetStream().Write(data, 0, count);
            }
            catch (Exception)
            {
            }
        }

        public void DisconnectFromServer()
        {
            TcpClient socket;
            lock (_lock)
            {
                socket = _socket;
                _socket = null;
            }

            if (socket == null)
                return;
            socket.Close();
            SetStatus(SocketStatus.SOCKET_STATUS_BROKEN_LOCALLY);
        }

        private void SetStatus(SocketStatus status)
        {
            if (ClientStatus == status)
                return;
            ClientStatus = status;
            SocketStatusChange?.Invoke(this, status);
        }
    }
}
