/*
 * Moves and turns the owning player's character, while every other peer's copy keeps its camera
 * and audio listener off. On spawn the owner is placed at the hotel's player spawn and takes over
 * from the menu camera, handing it back on despawn. Each frame Update reads the mouse and WASD
 * only while gameplay input is open. Look turns the body by yaw and the child camera by pitch.
 * Move eases velocity toward the wished velocity, slowed on wet floors and while carrying, then
 * bobs the camera by distance walked.
 */
using HotelTogether.Core;
using HotelTogether.Events;
using HotelTogether.Hotel;
using HotelTogether.Progression;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HotelTogether.Player
{
    /// <summary>
    /// First-person walking (WASD) and mouse look for the owning player, who moves its own
    /// transform. The child camera runs only for the local player and replaces the scene's menu
    /// camera while that player is spawned. Wet floors slow the player and make them slide.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class PlayerController : NetworkBehaviour
    {
        [Header("View")]
        [Tooltip("Child camera at eye height; its AudioListener, if any, is switched with it.")]
        public Camera PlayerCamera;
        /// <summary>
        /// Limit in degrees for looking up or down; Look clamps pitch to plus or minus this value.
        /// </summary>
        public float MaxPitch = 85f;

        [Header("Movement")]
        public float WalkSpeed = 4.5f;
        [Tooltip("Speed factor while carrying luggage or a trash bag (the carry speed upgrade raises it).")]
        public float CarrySpeedFactor = 0.8f;
        [Tooltip("Speed factor on a wet floor.")]
        public float HazardSpeedFactor = 0.7f;
        [Tooltip("How fast the velocity follows the input; the low wet value makes the player slide.")]
        public float Traction = 14f;
        /// <summary>
        /// Used in place of Traction while standing on a wet floor.
        /// </summary>
        public float HazardTraction = 1.5f;

        [Header("Head bob")]
        public float BobAmplitude = 0.05f;
        [Tooltip("Radians of bob phase per metre walked.")]
        public float BobPerMetre = 2.8f;

        private CharacterController _controller;
        private PlayerCarry _carry;
        private AudioListener _listener;
        /// <summary>
        /// Camera's local position at Awake; the head bob is always an offset from it.
        /// </summary>
        private Vector3 _cameraRest;
        private Vector3 _velocity;
        /// <summary>
        /// Accumulated in degrees. Yaw is seeded from the spawn rotation in OnNetworkSpawn, so the
        /// first mouse movement does not snap the body back.
        /// </summary>
        private float _yaw;
        private float _pitch;
        private float _bobPhase;

        private void Awake()
        {
            _controller = GetComponent<CharacterController>();
            // May be null; Move then skips the carry slowdown.
            _carry = GetComponent<PlayerCarry>();
            if (PlayerCamera != null)
            {
                _listener = PlayerCamera.GetComponent<AudioListener>();
                _cameraRest = PlayerCamera.transform.localPosition;
            }

            // Every copy starts with its camera off; only the owner's is switched on at spawn.
            SetCameraActive(false);
        }

        public override void OnNetworkSpawn()
        {
            if (!IsOwner)
            {
                return;
            }

            HotelWaypoints waypoints = HotelWaypoints.Instance;
            if (waypoints != null && waypoints.PlayerSpawn != null)
            {
                // The controller would restore its old position, so it is off while the player is placed.
                _controller.enabled = false;
                transform.SetPositionAndRotation(waypoints.PlayerSpawn.position, waypoints.PlayerSpawn.rotation);
                _controller.enabled = true;
            }

            _yaw = transform.eulerAngles.y;
            SetCameraActive(true);
            // Without this the scene's menu camera would keep rendering alongside the player's
            // view.
            SceneMenuCamera.Instance?.SetActiveCamera(false);
        }

        public override void OnNetworkDespawn()
        {
            if (!IsOwner)
            {
                return;
            }

            SetCameraActive(false);
            SceneMenuCamera.Instance?.SetActiveCamera(true);
        }

        private void SetCameraActive(bool active)
        {
            if (PlayerCamera != null) PlayerCamera.enabled = active;
            if (_listener != null) _listener.enabled = active;
        }

        private void Update()
        {
            if (!IsOwner || !IsSpawned)
            {
                return;
            }

            // Input stays zero while gameplay input is closed, but Move still runs, so velocity
            // decays instead of holding.
            Vector2 input = Vector2.zero;
            if (InputGate.GameplayActive)
            {
                Mouse mouse = Mouse.current;
                if (mouse != null)
                {
                    Look(mouse.delta.ReadValue());
                }

                Keyboard keyboard = Keyboard.current;
                if (keyboard != null)
                {
                    if (keyboard.wKey.isPressed) input.y += 1f;
                    if (keyboard.sKey.isPressed) input.y -= 1f;
                    if (keyboard.dKey.isPressed) input.x += 1f;
                    if (keyboard.aKey.isPressed) input.x -= 1f;
                }
            }

            // Blocked input lets the player coast to a stop rather than freeze mid-stride.
            Move(input.sqrMagnitude > 1f ? input.normalized : input);
        }

        private void Look(Vector2 delta)
        {
            // Sensitivity is degrees per unit of mouse movement.
            float sensitivity = GameSettings.LookSensitivity;
            _yaw += delta.x * sensitivity;
            // Moving the mouse up gives a positive delta.y; negating it lowers pitch, and a
            // negative X rotation tilts the camera up.
            _pitch = Mathf.Clamp(_pitch + (GameSettings.InvertY ? delta.y : -delta.y) * sensitivity, -MaxPitch, MaxPitch);
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
            if (PlayerCamera != null)
            {
                PlayerCamera.transform.localRotation = Quaternion.Euler(_pitch, 0f, 0f);
            }
        }

        private void Move(Vector2 input)
        {
            bool wet = SurfaceHazards.IsOnHazard(transform.position);
            // With the defaults, a wet floor gives 4.5 × 0.7 = 3.15; carrying with an upgrade
            // multiplier of 1 lowers that to 3.15 × 0.8 = 2.52.
            float speed = WalkSpeed * (wet ? HazardSpeedFactor : 1f);
            if (_carry != null && _carry.CarriedType.Value != CarryableType.None)
            {
                speed *= CarrySpeedFactor * UpgradeManager.Multiplier(UpgradeEffect.CarrySpeed);
            }

            // The body rotates only around Y, so forward and right are horizontal and the wished
            // velocity has no vertical part.
            Vector3 wish = (transform.forward * input.y + transform.right * input.x) * speed;
            // The blend factor is traction times frame time: at 60 fps, 14 closes about 23% of the
            // gap each frame, while 1.5 closes only about 2.5%, which is the slide.
            _velocity = Vector3.Lerp(_velocity, wish, (wet ? HazardTraction : Traction) * Time.deltaTime);
            _controller.Move(_velocity * Time.deltaTime);

            if (PlayerCamera == null)
            {
                return;
            }

            // The bob fades with speed, so stopping settles the camera back to rest smoothly.
            float moving = Mathf.Clamp01(_velocity.magnitude / WalkSpeed);
            // Phase grows with distance covered, so the bob quickens with speed and stops
            // advancing when standing still.
            _bobPhase += _velocity.magnitude * BobPerMetre * Time.deltaTime;
            // At full walk speed moving is 1, so the camera swings up to 0.05 above and below
            // rest.
            float bob = GameSettings.HeadBobEnabled ? Mathf.Sin(_bobPhase) * BobAmplitude * moving : 0f;
            PlayerCamera.transform.localPosition = _cameraRest + Vector3.up * bob;
        }
    }
}
