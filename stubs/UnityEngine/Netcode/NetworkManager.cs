// Stand-in for Netcode for GameObjects NetworkManager: host, server and client sessions, connection approval, spawning and the server clock.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// In one process the server and the host's client are one. Another process reaches the server
    /// through UnityTransport's TCP link, which carries the connection data, the approval answer
    /// and disconnects; no game state crosses it. Socket events are queued and raised on the main
    /// thread from Update.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private NetworkSpawnManager spawnManager;
        private readonly Dictionary<ulong, NetworkClient> connectedClients = new Dictionary<ulong, NetworkClient>();
        private readonly List<ulong> connectedClientsIds = new List<ulong>();
        private readonly Dictionary<ulong, TcpLink> remoteLinks = new Dictionary<ulong, TcpLink>();
        /// <summary>Socket events with the game time they arrived at.</summary>
        private readonly ConcurrentQueue<(double arrived, Action action)> mainThreadQueue = new ConcurrentQueue<(double, Action)>();
        private bool isServer;
        private bool isClient;
        private bool isConnectedClient;
        private bool shutdownInProgress;
        private ulong localClientId;
        private ulong nextClientId = 1;
        private double startTime;
        private int session;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }

        public bool IsServer => isServer;
        public bool IsHost => isServer && isClient;
        public bool IsListening => isServer || isClient;
        public bool IsConnectedClient => isConnectedClient;
        public ulong LocalClientId => localClientId;
        public string DisconnectReason { get; private set; } = string.Empty;
        public NetworkSpawnManager SpawnManager => spawnManager ??= new NetworkSpawnManager();
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => connectedClients;
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientsIds;

        /// <summary>Seconds of Time.timeAsDouble since this manager started; the client's own clock on another process.</summary>
        public NetworkTime ServerTime => new NetworkTime(IsListening ? Time.timeAsDouble - startTime : 0);

        private void OnEnable()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
        }

        private void Update()
        {
            // An event is handled no sooner than the second frame after it arrived, as over a real network,
            // so every peer sees a session Connecting for at least one frame.
            while (mainThreadQueue.TryPeek(out var next) && next.arrived < Time.timeAsDouble - Time.deltaTime * 1.5)
            {
                mainThreadQueue.TryDequeue(out _);
                next.action();
            }
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        public bool StartServer() => StartServerAndHost(false);

        public bool StartHost() => StartServerAndHost(true);

        public bool StartClient()
        {
            var transport = NetworkConfig.NetworkTransport as UnityTransport;
            if (transport == null)
            {
                Debug.LogError("[Netcode] StartClient needs a UnityTransport in NetworkConfig.NetworkTransport.");
                return false;
            }

            if (!CanStart("Client"))
            {
                return false;
            }

            Begin(false, true);
            Action<Action> post = Poster();
            transport.StartClient(NetworkConfig.ConnectionData ?? Array.Empty<byte>(),
                (approved, clientId, reason) => post(() => ClientOnMessage(approved, clientId, reason)),
                () => post(() => ClientDisconnected(null)));
            return true;
        }

        /// <summary>
        /// Refusing the host's own client shuts the session down again with DisconnectReason set,
        /// so StartHost then returns false.
        /// </summary>
        private bool StartServerAndHost(bool host)
        {
            if (!CanStart(host ? "Host" : "Server"))
            {
                return false;
            }

            var transport = NetworkConfig.NetworkTransport as UnityTransport;
            Action<Action> post = Poster();
            if (transport != null && !transport.StartServer(
                    (link, payload) => post(() => ServerOnPayload(link, payload)),
                    link => post(() => ServerOnClosed(link))))
            {
                return false;
            }

            Begin(true, host);
            foreach (NetworkObject sceneObject in FindObjectsByType<NetworkObject>(FindObjectsSortMode.None))
            {
                if (!sceneObject.IsSpawned)
                {
                    sceneObject.SpawnInternal(this, ServerClientId, false, true);
                }
            }

            if (host)
            {
                ConnectionApprovalResponse response = Approve(ServerClientId, NetworkConfig.ConnectionData);
                if (!response.Approved)
                {
                    DisconnectReason = response.Reason ?? string.Empty;
                    Shutdown();
                    return false;
                }

                AddClient(ServerClientId, response);
            }

            return true;
        }

        private bool CanStart(string role)
        {
            if (IsListening)
            {
                Debug.LogError($"[Netcode] Cannot start {role} while an instance is already running.");
                return false;
            }

            return true;
        }

        private void Begin(bool server, bool client)
        {
            isServer = server;
            isClient = client;
            localClientId = ServerClientId;
            DisconnectReason = string.Empty;
            startTime = Time.timeAsDouble;
        }

        /// <summary>
        /// Returns a queueing function for this session's socket events; events that arrive after
        /// the session ends are dropped.
        /// </summary>
        private Action<Action> Poster()
        {
            int current = ++session;
            return action => mainThreadQueue.Enqueue((Time.timeAsDouble, () =>
            {
                if (current == session)
                {
                    action();
                }
            }));
        }

        /// <summary>
        /// A set callback decides, whether or not ConnectionApproval is on; without one every
        /// client is approved and gets the player prefab.
        /// </summary>
        private ConnectionApprovalResponse Approve(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse();
            if (ConnectionApprovalCallback != null)
            {
                ConnectionApprovalCallback(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload ?? Array.Empty<byte>() }, response);
            }
            else
            {
                response.Approved = true;
                response.CreatePlayerObject = NetworkConfig.PlayerPrefab != null;
            }

            return response;
        }

        private void AddClient(ulong clientId, ConnectionApprovalResponse response)
        {
            connectedClients[clientId] = new NetworkClient();
            connectedClientsIds.Add(clientId);
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab != null)
            {
                GameObject player = Instantiate(NetworkConfig.PlayerPrefab, Vector3.zero, Quaternion.identity);
                player.GetComponent<NetworkObject>().SpawnInternal(this, clientId, true, false);
            }

            if (clientId == localClientId && isClient)
            {
                isConnectedClient = true;
            }

            OnClientConnectedCallback?.Invoke(clientId);
        }

        /// <summary>The server forgets the client, despawns its player object, then raises the disconnect callback.</summary>
        private void RemoveClient(ulong clientId)
        {
            if (!connectedClients.Remove(clientId, out NetworkClient client))
            {
                return;
            }

            connectedClientsIds.Remove(clientId);
            if (client.PlayerObject != null && client.PlayerObject.IsSpawned)
            {
                client.PlayerObject.Despawn(true);
            }

            OnClientDisconnectCallback?.Invoke(clientId);
        }

        private void ServerOnPayload(TcpLink link, byte[] payload)
        {
            ulong clientId = nextClientId++;
            ConnectionApprovalResponse response = Approve(clientId, payload);
            if (!response.Approved)
            {
                link.Send(false, clientId, response.Reason);
                link.Close();
                return;
            }

            link.ClientId = clientId;
            remoteLinks[clientId] = link;
            link.Send(true, clientId, null);
            AddClient(clientId, response);
        }

        private void ServerOnClosed(TcpLink link)
        {
            if (remoteLinks.TryGetValue(link.ClientId, out TcpLink known) && known == link)
            {
                remoteLinks.Remove(link.ClientId);
                RemoveClient(link.ClientId);
            }
        }

        private void ClientOnMessage(bool approved, ulong clientId, string reason)
        {
            if (!approved)
            {
                ClientDisconnected(reason);
                return;
            }

            localClientId = clientId;
            isConnectedClient = true;
            connectedClients[clientId] = new NetworkClient();
            connectedClientsIds.Add(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }

        private void ClientDisconnected(string reason)
        {
            DisconnectReason = reason ?? string.Empty;
            OnClientDisconnectCallback?.Invoke(localClientId);
            Shutdown();
        }

        /// <summary>
        /// Takes effect at once: despawns every spawned object (destroying those spawned at run
        /// time, keeping scene objects for the next start) and closes the transport.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (shutdownInProgress || !IsListening)
            {
                return;
            }

            shutdownInProgress = true;
            session++;
            (NetworkConfig.NetworkTransport as UnityTransport)?.Stop();
            foreach (NetworkObject spawned in new List<NetworkObject>(SpawnManager.SpawnedObjects.Values))
            {
                spawned.DespawnInternal(spawned.IsSceneObject != true);
            }

            connectedClients.Clear();
            connectedClientsIds.Clear();
            remoteLinks.Clear();
            isServer = false;
            isClient = false;
            isConnectedClient = false;
            shutdownInProgress = false;
        }
    }
}
