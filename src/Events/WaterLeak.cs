/*
 * Runs a networked water-leak hazard whose server grows a synced 0-to-1 Growth value while the
 * room's sink is broken, adding mess to the room and lowering the occupant's satisfaction. Once no
 * broken sink is found, Stopped is set and never cleared here, so Growth drains and the object
 * despawns itself. Every peer reads Growth and Stopped each frame to size the puddle and spray,
 * drive particles, keep the surface hazard radius current and play periodic splash sounds.
 * ServerInitialise should run right after spawning, because any server tick that finds no room
 * stops the leak for good.
 */
using HotelTogether.Core;
using HotelTogether.Hotel;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Events
{
    /// <summary>
    /// A room event where the sink burst its pipe and a spray of water rushes in.
    /// As long as the sink stays broken the water keeps growing out; once the sink
    /// is fixed it drains away. While it lasts the puddle
    /// dirties the floor and steadily ruins the occupant’s mood.
    /// </summary>
    public class WaterLeak : NetworkBehaviour
    {
        [Header("Setup")]
        public Transform PuddleVisual;
        public Transform SprayVisual;
        public ParticleSystem SplashParticles;

        [Tooltip("Seconds for the puddle to reach full size.")]
        public float GrowSeconds = 26f;
        [Tooltip("Seconds for the puddle to disappear after the sink is fixed.")]
        public float DrainSeconds = 6f;
        public float MinRadius = 0.9f;
        public float MaxRadius = 3.2f;

        [Header("Effects")]
        [Tooltip("Cleanliness removed per second from the flooded room.")]
        public float MessPerSecond = 1.4f;
        public float SplashInterval = 2.5f;

        /// <summary>
        /// Starts at -1 and changes only when ServerInitialise runs on the server.
        /// </summary>
        public readonly NetworkVariable<int> RoomIndex =
            new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>0 → nothing yet, 1 → fully spread out.</summary>
        public readonly NetworkVariable<float> Growth =
            new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>True once the sink has been fixed - the puddle soaks away.</summary>
        public readonly NetworkVariable<bool> Stopped =
            new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>Current puddle radius in metres.</summary>
        public float CurrentRadius => Mathf.Lerp(MinRadius, MaxRadius, Growth.Value);

        private float _splashTimer;

        public override void OnNetworkSpawn()
        {
            ApplyVisual();
            // Registers with the spawn-time radius; Update refreshes it every frame and despawn
            // removes the entry.
            SurfaceHazards.Register(transform, CurrentRadius);
            if (IsServer) AnnounceRpc();
        }

        public override void OnNetworkDespawn()
        {
            SurfaceHazards.Unregister(transform);
        }

        // ------------------------------------------------------------------
        // Simulation (authoritative on the server)
        // ------------------------------------------------------------------

        private void Update()
        {
            ApplyVisual();
            SurfaceHazards.UpdateRadius(transform, CurrentRadius);
            TickSplashSound();

            // Clients only mirror visuals and sound from the synced values, and only the server
            // changes them.
            if (!IsServer || !IsSpawned) return;

            ServerTick(Time.deltaTime);
        }

        private void ServerTick(float deltaTime)
        {
            RoomRegistry registry = RoomRegistry.Instance;
            HotelTogether.Rooms.HotelRoom room = registry != null ? registry.GetRoom(RoomIndex.Value) : null;

            // Once there is no broken sink any more the water can no longer escape.
            if (!(room != null && room.Sink != null && room.Sink.Broken.Value) && !Stopped.Value)
                Stopped.Value = true;

            if (Stopped.Value)
            {
                // With DrainSeconds 6, Growth falls by 1/6 per second, so a full puddle is gone in
                // about 6 seconds; the 0.5 floor keeps the divisor positive.
                Growth.Value = Mathf.Max(0f, Growth.Value - deltaTime / Mathf.Max(0.5f, DrainSeconds));
                // Uses the same 0.01 threshold that hides the puddle, so the object despawns once
                // nothing is visible.
                if (Growth.Value <= 0.01f && NetworkObject != null && NetworkObject.IsSpawned)
                    NetworkObject.Despawn(true);
                return;
            }

            // With GrowSeconds 26, Growth rises by 1/26 per second and reaches 1 after 26 seconds;
            // the 1-second floor keeps the divisor positive.
            Growth.Value = Mathf.Min(1f, Growth.Value + deltaTime / Mathf.Max(1f, GrowSeconds));

            if (room != null)
            {
                // Scaled by deltaTime so the rate holds at any frame rate: 1.4 cleanliness per
                // second by default.
                room.ServerAddMess(MessPerSecond * deltaTime);

                HotelTogether.Config.BalanceConfig balance = HotelTogether.Config.GameContent.BalanceOrNull;
                // Without a loaded balance config or an occupant, only the mess is applied.
                if (balance != null && room.Occupant != null)
                    room.Occupant.ServerChangeSatisfaction(-balance.ChaosDrainPerSecond * deltaTime, null);
            }
        }

        private void ApplyVisual()
        {
            // At Growth 0.5 the radius is the midpoint of 0.9 and 3.2, which is 2.05 m, giving a
            // puddle 4.1 m across.
            float radius = CurrentRadius;

            bool flowing = Growth.Value > 0.01f && !Stopped.Value;
            bool visible = Growth.Value > 0.01f;

            if (PuddleVisual != null)
            {
                PuddleVisual.localScale = new Vector3(radius * 2f, 0.03f, radius * 2f);
                PuddleVisual.gameObject.SetActive(visible);
            }

            if (SprayVisual != null)
            {
                // The spray grows from 15% to full size as the puddle spreads.
                float s = Mathf.Lerp(0.15f, 1f, Growth.Value);
                SprayVisual.localScale = new Vector3(0.25f * s, 0.45f * s, 0.25f * s);
                SprayVisual.gameObject.SetActive(flowing);
            }

            if (SplashParticles != null)
            {
                var emission = SplashParticles.emission;
                // At Growth 0.5 the emission rate is 18 particles per second.
                emission.rateOverTime = flowing ? Mathf.Lerp(8f, 28f, Growth.Value) : 0f;

                // StopEmitting lets particles already in the air finish instead of vanishing.
                if (flowing && !SplashParticles.isPlaying) SplashParticles.Play();
                else if (!flowing && SplashParticles.isPlaying) SplashParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        private void TickSplashSound()
        {
            // Splashes play only while water still flows and the puddle is past 5% growth.
            if (Stopped.Value || Growth.Value <= 0.05f) return;

            _splashTimer -= Time.deltaTime;
            // The timer starts at zero, so the first splash plays as soon as these conditions
            // hold.
            if (_splashTimer > 0f) return;
            _splashTimer = SplashInterval;

            HotelTogether.Audio.AudioManager.PlayAt(SoundId.Water, transform.position, 0.4f);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void AnnounceRpc()
        {
            // A louder one-off splash that the server sends to every client and the host at spawn.
            HotelTogether.Audio.AudioManager.PlayAt(SoundId.Water, transform.position, 0.8f);
        }

        /// <summary>Called on the server right after spawning, with the room's index.</summary>
        public void ServerInitialise(int roomIndex)
        {
            // Does nothing on clients, since only the server may write RoomIndex.
            if (IsServer) RoomIndex.Value = roomIndex;
        }
    }
}
