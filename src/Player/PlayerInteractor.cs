using HotelTogether.Core;
using HotelTogether.Interaction;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HotelTogether.Player
{
    /// <summary>
    /// The local player's hands. Each frame it finds the interactable under the crosshair and asks
    /// it what it offers (CurrentInfo, drawn by the HUD), then turns [E] into its calls: Press
    /// targets get OnInteract; Hold and Continuous targets get OnHoldStarted on key-down and always
    /// a matching OnHoldCancelled, on release, when the focus moves away or when the target stops
    /// offering the hold. Q drops the selected item, G the carried object, [1] and [2] select a slot.
    /// </summary>
    public class PlayerInteractor : NetworkBehaviour
    {
        [Tooltip("How far the crosshair reaches, in metres.")]
        public float Reach = 3f;

        /// <summary>The local player's interactor; null until the owned player spawns.</summary>
        public static PlayerInteractor Local { get; private set; }

        public IInteractable Current { get; private set; }
        public InteractionInfo CurrentInfo { get; private set; }
        /// <summary>Progress of the current hold, 0 when nothing is held.</summary>
        public float Progress01 { get; private set; }
        public PlayerInventory Inventory { get; private set; }
        public CarryableType CarriedType => _carry != null ? _carry.CarriedType.Value : CarryableType.None;
        public NetworkObject PlayerNetworkObject => NetworkObject;

        private PlayerCarry _carry;
        private PlayerController _controller;
        private IInteractable _held;

        private void Awake()
        {
            Inventory = GetComponent<PlayerInventory>();
            _carry = GetComponent<PlayerCarry>();
            _controller = GetComponent<PlayerController>();
        }

        public override void OnNetworkSpawn()
        {
            if (IsOwner)
            {
                Local = this;
            }
        }

        public override void OnNetworkDespawn()
        {
            ReleaseHold();
            Current = null;
            if (Local == this)
            {
                Local = null;
            }
        }

        /// <summary>Reads the replicated slots, so it works on every peer.</summary>
        public bool HasItem(ItemType item)
        {
            return Inventory != null && (Inventory.GetSlot(0) == item || Inventory.GetSlot(1) == item);
        }

        private void Update()
        {
            if (!IsOwner || !IsSpawned)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            bool active = InputGate.GameplayActive && keyboard != null;
            IInteractable target = active ? FindTarget() : null;
            if (target != Current)
            {
                ReleaseHold();
                Current = target;
            }

            CurrentInfo = Current != null ? Current.Describe(this) : InteractionInfo.Unavailable;
            if (!active)
            {
                Progress01 = 0f;
                return;
            }

            if (_held != null && (!keyboard.eKey.isPressed || !CurrentInfo.Available || CurrentInfo.Mode == InteractionMode.Press))
            {
                ReleaseHold();
            }

            if (keyboard.eKey.wasPressedThisFrame && Current != null && CurrentInfo.Available)
            {
                if (CurrentInfo.Mode == InteractionMode.Press)
                {
                    Current.OnInteract(this);
                }
                else if (_held == null)
                {
                    _held = Current;
                    _held.OnHoldStarted(this);
                }
            }

            Progress01 = _held != null ? CurrentInfo.Progress01 : 0f;

            if (Inventory != null)
            {
                if (keyboard.digit1Key.wasPressedThisFrame) Inventory.SelectSlot(0);
                if (keyboard.digit2Key.wasPressedThisFrame) Inventory.SelectSlot(1);
                if (keyboard.qKey.wasPressedThisFrame) Inventory.RequestDropSelected();
            }

            if (_carry != null && keyboard.gKey.wasPressedThisFrame)
            {
                _carry.RequestDrop();
            }
        }

        private IInteractable FindTarget()
        {
            Camera view = _controller != null ? _controller.PlayerCamera : null;
            if (view == null)
            {
                return null;
            }

            Transform eye = view.transform;
            if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, Reach))
            {
                return null;
            }

            return hit.collider.GetComponentInParent<IInteractable>();
        }

        private void ReleaseHold()
        {
            if (_held == null)
            {
                return;
            }

            // Cleared first, so the cancel is sent exactly once.
            IInteractable held = _held;
            _held = null;
            held.OnHoldCancelled(this);
        }
    }
}
