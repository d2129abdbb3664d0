// Stand-in for Netcode's NetworkTransport and Unity Transport (UnityTransport): a TCP link that carries only the connection handshake and disconnects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
    }
}

namespace Unity.Netcode.Transports.UTP
{
    /// <summary>
    /// Wire format: the client sends its connection data (Int32 length, bytes); the server then
    /// sends messages of (bool approved, UInt64 client id, string reason). The first approved
    /// message admits the client; a message that is not approved refuses or disconnects it with
    /// the reason. The socket work runs on background threads and reports through the callbacks
    /// the NetworkManager passes in, which queue it for the main thread.
    /// </summary>
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        private const int ConnectTimeoutSeconds = 5;

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        private readonly List<TcpLink> serverLinks = new List<TcpLink>();
        private TcpListener listener;
        private TcpClient clientTcp;

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }

        internal bool StartServer(Action<TcpLink, byte[]> onPayload, Action<TcpLink> onClosed)
        {
            string host = string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? ConnectionData.Address : ConnectionData.ServerListenAddress;
            try
            {
                listener = new TcpListener(IPAddress.Parse(host), ConnectionData.Port);
                listener.Start();
            }
            catch (Exception e)
            {
                listener = null;
                Debug.LogError($"[UnityTransport] Cannot listen on {host}:{ConnectionData.Port}: {e.Message}");
                return false;
            }

            TcpListener current = listener;
            RunInBackground(() =>
            {
                try
                {
                    while (true)
                    {
                        var link = new TcpLink(current.AcceptTcpClient());
                        lock (serverLinks)
                        {
                            serverLinks.Add(link);
                        }

                        RunInBackground(() => ServeLink(link, onPayload, onClosed));
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            });
            return true;
        }

        private void ServeLink(TcpLink link, Action<TcpLink, byte[]> onPayload, Action<TcpLink> onClosed)
        {
            try
            {
                var reader = new BinaryReader(link.Stream);
                onPayload(link, reader.ReadBytes(reader.ReadInt32()));
                while (link.Stream.ReadByte() >= 0)
                {
                }
            }
            catch (Exception)
            {
                // Closed by either side.
            }

            lock (serverLinks)
            {
                serverLinks.Remove(link);
            }

            onClosed(link);
        }

        /// <summary>onClosed is called when the connection could not be made or an open connection closed; the reason is the server's alone.</summary>
        internal void StartClient(byte[] payload, Action<bool, ulong, string> onMessage, Action onClosed)
        {
            var tcp = new TcpClient();
            clientTcp = tcp;
            string address = ConnectionData.Address;
            ushort port = ConnectionData.Port;
            RunInBackground(() =>
            {
                bool connected = false;
                try
                {
                    if (!tcp.ConnectAsync(address, port).Wait(TimeSpan.FromSeconds(ConnectTimeoutSeconds)))
                    {
                        throw new TimeoutException("timed out");
                    }

                    connected = true;
                    NetworkStream stream = tcp.GetStream();
                    var writer = new BinaryWriter(stream);
                    writer.Write(payload.Length);
                    writer.Write(payload);
                    writer.Flush();
                    var reader = new BinaryReader(stream);
                    while (true)
                    {
                        onMessage(reader.ReadBoolean(), reader.ReadUInt64(), reader.ReadString());
                    }
                }
                catch (Exception e)
                {
                    tcp.Close();
                    if (!connected) Debug.Log($"[UnityTransport] Could not connect to {address}:{port} ({e.GetBaseException().Message})");
                    onClosed();
                }
            });
        }

        /// <summary>Closes the listener and every link; a server tells its clients first, with no reason.</summary>
        internal void Stop()
        {
            listener?.Stop();
            listener = null;
            clientTcp?.Close();
            clientTcp = null;
            lock (serverLinks)
            {
                foreach (TcpLink link in serverLinks)
                {
                    link.Send(false, link.ClientId, null);
                    link.Close();
                }

                serverLinks.Clear();
            }
        }

        private static void RunInBackground(ThreadStart body)
        {
            new Thread(body) { IsBackground = true }.Start();
        }
    }

    /// <summary>The server's end of one client connection.</summary>
    internal sealed class TcpLink
    {
        private readonly TcpClient tcp;
        private readonly BinaryWriter writer;

        internal TcpLink(TcpClient tcp)
        {
            this.tcp = tcp;
            Stream = tcp.GetStream();
            writer = new BinaryWriter(Stream);
        }

        internal NetworkStream Stream { get; }
        internal ulong ClientId { get; set; }

        internal void Send(bool approved, ulong clientId, string reason)
        {
            try
            {
                lock (writer)
                {
                    writer.Write(approved);
                    writer.Write(clientId);
                    writer.Write(reason ?? string.Empty);
                    writer.Flush();
                }
            }
            catch (Exception)
            {
                // The client is already gone.
            }
        }

        internal void Close()
        {
            tcp.Close();
        }
    }
}
