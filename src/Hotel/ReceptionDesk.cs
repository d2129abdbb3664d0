/*
 * Keeps a reception board that shows the next waiting guest, and lets any player check that guest
 * into an available room. Four times a second the server asks the guest spawner for the next
 * waiting guest and the queue length. It packs them into the networked Queue value and writes it
 * only when something changed. Every peer redraws a world-space board from that value each frame
 * and turns the board toward the main camera. Interacting sends a server RPC that takes the next
 * guest, asks the room registry for a room, checks the guest in, refreshes the queue at once and
 * rings a bell on all clients.
 */
using HotelTogether.Audio;
using HotelTogether.Core;
using HotelTogether.Guests;
using HotelTogether.Interaction;
using HotelTogether.Player;
using HotelTogether.UI;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.Hotel
{
    /// <summary>
    /// Reception counter. Shows who is waiting; anyone can interact to check the next guest in,
    /// which assigns an available room and sends them to it.
    /// </summary>
    public class ReceptionDesk : NetworkBehaviour, IInteractable
    {
        [Header("Display")]
        public Transform BoardAnchor;
        /// <summary>
        /// Offset handed to the world canvas factory together with the anchor; it is read only
        /// once, in Start.
        /// </summary>
        public Vector3 BoardOffset = new Vector3(0f, 1.05f, 0f);

        /// <summary>
        /// Written only by ServerRefreshQueueInfo on the server; every peer reads it to draw the
        /// board and to build the interaction prompt.
        /// </summary>
        public readonly NetworkVariable<QueueInfo> Queue = new NetworkVariable<QueueInfo>();

        private Text _headerText;
        private Text _guestText;
        private Text _detailText;
        private Transform _boardRoot;
        private Camera _camera;
        /// <summary>
        /// Starts at zero, so the first server Update refreshes the queue at once; after that the
        /// refresh runs at most every 0.25 seconds.
        /// </summary>
        private float _serverRefreshTimer;

        void Start()
        {
            // Falls back to this object's own transform when no anchor is set; the board is built
            // on every peer, since Start does not check the network role.
            var canvas = UIFactory.CreateWorldCanvas(BoardAnchor != null ? BoardAnchor : transform, BoardOffset, 3f, 1.5f);
            _boardRoot = canvas.transform;

            _headerText = UIFactory.CreateText(canvas.transform, "Header", "RECEPTION", 40, TextAnchor.MiddleCenter, new Color(0.85f, 0.9f, 1f));
            UIFactory.Place(_headerText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f), new Vector2(0, 90), new Vector2(420, 55));

            _guestText = UIFactory.CreateText(canvas.transform, "Guest", string.Empty, 44, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(_guestText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f), new Vector2(0, 35), new Vector2(440, 55));

            _detailText = UIFactory.CreateText(canvas.transform, "Detail", string.Empty, 32, TextAnchor.MiddleCenter, new Color(0.8f, 0.85f, 0.9f));
            UIFactory.Place(_detailText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f), new Vector2(0, -15), new Vector2(440, 50));
        }

        void Update()
        {
            // Only the server polls the spawner; clients see the queue only through the replicated
            // Queue value.
            if (IsServer && IsSpawned)
            {
                _serverRefreshTimer -= Time.deltaTime;
                if (_serverRefreshTimer <= 0f)
                {
                    _serverRefreshTimer = 0.25f;
                    ServerRefreshQueueInfo();
                }
            }

            // Runs on every peer, host included, every frame.
            RefreshBoard();
        }

        private void ServerRefreshQueueInfo()
        {
            var spawner = GuestSpawner.Instance;
            var guest = spawner != null ? spawner.ServerGetNextWaitingGuest() : null;
            // The count includes the guest shown as next, which is why the board later subtracts
            // one for the "in line" figure.
            int count = spawner != null ? spawner.ServerCountQueueing() : 0;

            var info = new QueueInfo { WaitingCount = count };
            if (guest != null)
            {
                var archetype = guest.Archetype;
                info.HasGuest = true;
                info.GuestName = new FixedString32Bytes(guest.GuestName);
                // A guest without an archetype shows the tag "STD" and is never VIP.
                info.GuestTag = new FixedString32Bytes(archetype != null ? archetype.ShortTag : "STD");
                info.Patience01 = guest.Patience01.Value;
                info.EstimatedPayment = guest.ServerEstimatePayment();
                info.Vip = archetype != null && archetype.IsVip;
            }

            // Writing only on a change keeps an unchanged queue from being sent to clients again
            // every quarter second.
            if (!info.Equals(Queue.Value))
            {
                Queue.Value = info;
            }
        }

        private void RefreshBoard()
        {
            // Nothing to draw until Start has created the board and its texts.
            if (_boardRoot == null || _guestText == null)
            {
                return;
            }

            var info = Queue.Value;
            // Ready rooms come from the local RoomRegistry rather than from Queue, so on a client
            // this count reflects that client's registry state.
            int roomsReady = RoomRegistry.Instance != null ? RoomRegistry.Instance.CountRooms(RoomState.Available) : 0;

            if (!info.HasGuest)
            {
                _guestText.text = "No one waiting";
                _guestText.color = new Color(0.7f, 0.75f, 0.8f);
                _detailText.text = $"{roomsReady} room(s) ready";
            }
            else
            {
                _guestText.text = info.Vip ? $"VIP {info.GuestName}" : info.GuestName.ToString();
                // A VIP is always gold; other guests fade from red toward white as patience rises,
                // for example Patience01 0.5 gives the colour (1, 0.7, 0.675).
                _guestText.color = info.Vip
                    ? new Color(1f, 0.85f, 0.3f)
                    : Color.Lerp(new Color(1f, 0.4f, 0.35f), Color.white, info.Patience01);
                // With WaitingCount 3 this adds "+2 in line"; with 1 the suffix is left off.
                _detailText.text = $"{info.GuestTag}  ~${info.EstimatedPayment}   |   {roomsReady} room(s) ready"
                    + (info.WaitingCount > 1 ? $"   |   +{info.WaitingCount - 1} in line" : string.Empty);
            }

            if (_headerText != null)
            {
                _headerText.text = info.WaitingCount > 0 ? $"RECEPTION ({info.WaitingCount})" : "RECEPTION";
            }

            FaceCamera();
        }

        private void FaceCamera()
        {
            // Looks up Camera.main again whenever the cached camera is gone or disabled, so a
            // camera switch is picked up.
            if (_camera == null || !_camera.isActiveAndEnabled)
            {
                _camera = Camera.main;
            }
            if (_camera != null)
            {
                // Points the board's forward axis along the line from the camera to the board, the
                // orientation a world-space canvas needs to read unmirrored from the camera.
                _boardRoot.forward = _boardRoot.position - _camera.transform.position;
            }
        }

        public InteractionInfo Describe(PlayerInteractor interactor)
        {
            var info = Queue.Value;
            if (!info.HasGuest)
            {
                return InteractionInfo.Unavailable;
            }
            int roomsReady = RoomRegistry.Instance != null ? RoomRegistry.Instance.CountRooms(RoomState.Available) : 0;
            if (roomsReady <= 0)
            {
                // Still marked available so the player sees the hint; pressing then sends the RPC,
                // which changes nothing when the registry gives no room.
                return new InteractionInfo { Available = true, Prompt = "No clean room ready - someone go clean!", Mode = InteractionMode.Press };
            }
            return InteractionInfo.Press($"Check in {info.GuestName}");
        }

        public void OnInteract(PlayerInteractor interactor)
        {
            // The client only asks; the server picks the guest and the room.
            if (IsSpawned)
            {
                CheckInRpc();
            }
        }

        public void OnHoldStarted(PlayerInteractor interactor) { }
        public void OnHoldCancelled(PlayerInteractor interactor) { }

        /// <summary>
        /// The server looks up the next guest itself rather than using the name in the prompt, so
        /// two quick presses each check in whoever is next at that moment. Any missing spawner,
        /// guest or room ends the call silently, with no bell.
        /// </summary>
        [Rpc(SendTo.Server)]
        void CheckInRpc(RpcParams rpcParams = default)
        {
            var spawner = GuestSpawner.Instance;
            var registry = RoomRegistry.Instance;
            if (spawner == null || registry == null)
            {
                return;
            }
            var guest = spawner.ServerGetNextWaitingGuest();
            if (guest == null)
            {
                return;
            }
            var room = registry.ServerAssignAvailableRoom(guest);
            if (room == null)
            {
                return;
            }
            guest.ServerCheckIn(room);
            // Refreshes straight away so the board shows the next guest without waiting up to 0.25
            // seconds for the timer.
            ServerRefreshQueueInfo();
            CheckedInRpc();
        }

        [Rpc(SendTo.ClientsAndHost)]
        void CheckedInRpc()
        {
            AudioManager.PlayAt(SoundId.Bell, transform.position, 0.7f);
        }
    }
}
