/*
 * Models a breakable hotel object that players fix by holding the interaction while carrying the
 * repair tool. The server owns Broken and RepairProgress. While the object is broken, each frame
 * it advances progress at a rate that grows with the number of active repairers. Those repairers
 * are client ids added by BeginRepairRpc and removed by EndRepairRpc or when the client
 * disconnects. Every peer watches Broken to recolour indicators, toggle the effect and light, and
 * play a sound. On completion the server resets the state, records the repair with the economy,
 * notifies the request manager for room objects and raises the local Repaired event.
 */
using System.Collections.Generic;
using HotelTogether.Audio;
using HotelTogether.Core;
using HotelTogether.Interaction;
using HotelTogether.Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace HotelTogether.Hotel
{
    /// <summary>
    /// Something that can break and needs the repair tool held over it (sink, light, ...).
    /// Every player with the tool who is holding over it adds to the
    /// repair, so pairs fix things faster — a small built-in co-op mechanic.
    /// </summary>
    public class Repairable : NetworkBehaviour, IInteractable
    {
        [Header("Identity")]
        public string ObjectLabel = "sink";
        [Tooltip("Room this object belongs to, or -1 for hotel infrastructure.")]
        public int RoomIndex = -1;
        [Tooltip("Request completed when this is repaired. Used for room sinks and lights.")]
        public RequestType AssociatedRequest = RequestType.RepairSink;
        /// <summary>
        /// A request is reported only when this is true and RoomIndex is 0 or more.
        /// </summary>
        public bool HasAssociatedRequest = true;

        [Header("Config")]
        [Tooltip("Base seconds of repair work. Repair speed upgrades divide this.")]
        public float RepairSeconds = 4f;

        [Header("Visuals")]
        public Renderer[] BrokenIndicators;
        public Color BrokenColor = new Color(0.85f, 0.25f, 0.2f);
        public GameObject BrokenEffect;
        [Tooltip("Light switched off while this object is broken (room lamps).")]
        public Light AffectedLight;

        /// <summary>
        /// Changed only on the server; the change handler runs on every peer and drives visuals and
        /// sound.
        /// </summary>
        public readonly NetworkVariable<bool> Broken = new NetworkVariable<bool>();
        /// <summary>
        /// Fraction from 0 toward 1; it is reset to 0 whenever the object breaks or is repaired.
        /// </summary>
        public readonly NetworkVariable<float> RepairProgress = new NetworkVariable<float>();

        /// <summary>Local event for things that need to react to a repair.</summary>
        public System.Action Repaired;

        /// <summary>
        /// Client ids of players currently holding repair; a HashSet, so a repeated begin from one
        /// client counts once. Only the server fills it.
        /// </summary>
        private readonly HashSet<ulong> _repairers = new HashSet<ulong>();
        /// <summary>
        /// Captured once so the broken colour can be undone.
        /// </summary>
        private Color[] _originalColors;

        /// <summary>
        /// The best role multiplier among the current repairers is floored at 1, so a role can only
        /// speed repair up. Example: RepairSeconds 4, upgrade 1.25 and best 1.6 give 4 / 2 = 2
        /// seconds. The divisor never drops below 0.2 and the result never drops below 0.5 seconds.
        /// </summary>
        private float EffectiveRepairSeconds
        {
            get
            {
                float upgrade = Progression.UpgradeManager.Multiplier(UpgradeEffect.RepairSpeed);
                float best = 1f;
                var registry = Networking.PlayerRegistry.Instance;
                if (registry != null)
                {
                    foreach (var repairerId in _repairers)
                    {
                        best = Mathf.Max(best, Shift.ShiftCampaign.RoleMultiplier(registry.GetRole(repairerId), UpgradeEffect.StaffMaintenance, 1f));
                    }
                }
                return Mathf.Max(0.5f, RepairSeconds / Mathf.Max(0.2f, upgrade * best));
            }
        }

        public override void OnNetworkSpawn()
        {
            // Colours are cached before the first ApplyVisuals, and the current value is applied
            // directly so a peer that spawns while the object is already broken shows it broken.
            CacheColors();
            Broken.OnValueChanged += HandleBrokenChanged;
            ApplyVisuals(Broken.Value);
        }

        public override void OnNetworkDespawn()
        {
            Broken.OnValueChanged -= HandleBrokenChanged;
        }

        private void CacheColors()
        {
            // Skips once cached: after ApplyVisuals writes through renderer.material,
            // sharedMaterial returns that instance, so reading again could capture the broken
            // colour.
            if (BrokenIndicators == null || _originalColors != null)
            {
                return;
            }
            _originalColors = new Color[BrokenIndicators.Length];
            for (int i = 0; i < BrokenIndicators.Length; i++)
            {
                var r = BrokenIndicators[i];
                // A missing renderer or material is restored to white.
                _originalColors[i] = r != null && r.sharedMaterial != null ? r.sharedMaterial.color : Color.white;
            }
        }

        private void HandleBrokenChanged(bool previous, bool current)
        {
            ApplyVisuals(current);
            if (current)
            {
                AudioManager.PlayAt(SoundId.Fail, transform.position, 0.5f);
            }
            else
            {
                AudioManager.PlayAt(SoundId.Success, transform.position, 0.5f);
            }
        }

        private void ApplyVisuals(bool broken)
        {
            if (BrokenIndicators != null && _originalColors != null)
            {
                for (int i = 0; i < BrokenIndicators.Length && i < _originalColors.Length; i++)
                {
                    var r = BrokenIndicators[i];
                    if (r != null)
                    {
                        // Writing renderer.material gives this renderer its own material instance,
                        // so other objects sharing the material are not recoloured.
                        r.material.color = broken ? BrokenColor : _originalColors[i];
                    }
                }
            }
            if (BrokenEffect != null)
            {
                BrokenEffect.SetActive(broken);
            }
            if (AffectedLight != null)
            {
                AffectedLight.enabled = !broken;
            }
        }

        void Update()
        {
            // Only the server advances progress; clients see it through RepairProgress.
            if (!IsServer || !IsSpawned || !Broken.Value)
            {
                return;
            }
            // A repairer who disconnected sent no end call, so it is dropped before the count.
            _repairers.RemoveWhere(id => !NetworkManager.ConnectedClients.ContainsKey(id));
            if (_repairers.Count == 0)
            {
                return;
            }
            // One repairer works at rate 1, two at 1.7, three at 2.4; with 4 effective seconds two
            // players add 0.425 per second and finish in about 2.35 seconds.
            float rate = 1f + (_repairers.Count - 1) * 0.7f;
            float next = RepairProgress.Value + Time.deltaTime * rate / EffectiveRepairSeconds;
            // Reaching 1 completes the repair instead of storing a value above 1.
            if (next >= 1f)
            {
                ServerCompleteRepair();
            }
            else
            {
                RepairProgress.Value = next;
            }
        }

        /// <summary>Server only.</summary>
        public void ServerBreak()
        {
            // Breaking an already broken object does nothing, so progress is not wiped by repeated
            // breaks.
            if (!IsServer || Broken.Value)
            {
                return;
            }
            Broken.Value = true;
            RepairProgress.Value = 0f;
            // Holds begun before the break no longer count; players must start a new hold.
            _repairers.Clear();
        }

        /// <summary>Fixes this immediately. Server only.</summary>
        public void ServerRepairImmediately()
        {
            // Unlike a completed hold, this path records no economy repair, notifies no request
            // and does not raise Repaired.
            if (!IsServer || !Broken.Value)
            {
                return;
            }
            Broken.Value = false;
            RepairProgress.Value = 0f;
            _repairers.Clear();
        }

        private void ServerCompleteRepair()
        {
            Broken.Value = false;
            RepairProgress.Value = 0f;
            _repairers.Clear();
            HotelEconomy.Instance?.ServerRecordRepair();
            if (HasAssociatedRequest && RoomIndex >= 0)
            {
                Requests.RequestManager.Instance?.ServerNotifyRepairCompleted(RoomIndex, AssociatedRequest);
            }
            Repaired?.Invoke();
        }

        public InteractionInfo Describe(PlayerInteractor interactor)
        {
            if (!Broken.Value || interactor == null)
            {
                return InteractionInfo.Unavailable;
            }
            if (!interactor.HasItem(ItemType.RepairTool))
            {
                // Shown as a press, but OnInteract does nothing, so pressing only shows the hint.
                return InteractionInfo.Press($"Needs the repair tool to fix the {ObjectLabel}");
            }
            return InteractionInfo.Continuous($"Repair {ObjectLabel}", RepairProgress.Value);
        }

        public void OnInteract(PlayerInteractor interactor)
        {
            // Repairing is a hold, not a press.
        }

        public void OnHoldStarted(PlayerInteractor interactor)
        {
            // Checks the tool on the sender's side; BeginRepairRpc checks it again against the
            // server's inventory.
            if (!IsSpawned || interactor == null || !interactor.HasItem(ItemType.RepairTool))
            {
                return;
            }
            BeginRepairRpc();
            AudioManager.PlayAt(SoundId.Repair, transform.position, 0.5f);
        }

        public void OnHoldCancelled(PlayerInteractor interactor)
        {
            // Sent even if the server never accepted the begin; removing an absent id leaves the
            // set unchanged.
            if (IsSpawned)
            {
                EndRepairRpc();
            }
        }

        [Rpc(SendTo.Server)]
        void BeginRepairRpc(RpcParams rpcParams = default)
        {
            // A begin that arrives after the object is fixed is ignored.
            if (!Broken.Value)
            {
                return;
            }
            // Looks the sender up in the server's own connection list and inventory instead of
            // relying on the sender's local check.
            if (!ServerSenderHasTool(rpcParams.Receive.SenderClientId))
            {
                return;
            }
            _repairers.Add(rpcParams.Receive.SenderClientId);
        }

        [Rpc(SendTo.Server)]
        void EndRepairRpc(RpcParams rpcParams = default)
        {
            _repairers.Remove(rpcParams.Receive.SenderClientId);
        }

        private bool ServerSenderHasTool(ulong clientId)
        {
            // False when the client is not connected or has no player object.
            if (NetworkManager == null || !NetworkManager.ConnectedClients.TryGetValue(clientId, out var client) || client.PlayerObject == null)
            {
                return false;
            }
            var inventory = client.PlayerObject.GetComponent<PlayerInventory>();
            return inventory != null && inventory.ServerHasItem(ItemType.RepairTool);
        }
    }
}
