/*
 * Builds a world-space canvas with three text lines in Start. Then, from LateUpdate, it updates
 * those lines, the status light tint and the mess props on a short timer, and turns the sign
 * toward the main camera every frame. RefreshLabel picks one tint and calls RefreshRequestLine,
 * which gets the room's open request from RequestManager and its definition from GameContent.
 * Nothing here writes back to the room.
 */
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Requests;
using HotelTogether.UI;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.Rooms
{
    /// <summary>
    /// Client-side readability layer: a floating world-space label (room name,
    /// state and any pending request) plus a colored status light. Reads
    /// networked room state every 0.2 seconds — purely cosmetic.
    /// </summary>
    public class RoomVisuals : MonoBehaviour
    {
        /// <summary>
        /// While this is null or not yet spawned, LateUpdate does nothing.
        /// </summary>
        public HotelRoom Room;
        public Renderer StatusLight;
        /// <summary>
        /// Order matters: props are switched on from index 0 upward as the room gets dirtier.
        /// </summary>
        [Tooltip("Mess props revealed one by one as cleanliness drops.")]
        public GameObject[] MessProps;
        /// <summary>
        /// Local position of the canvas relative to this object, passed to the canvas factory in
        /// Start.
        /// </summary>
        public Vector3 LabelLocalOffset = new Vector3(0f, 2.45f, -0.75f);
        [Tooltip("Beyond this distance the floating sign is hidden.")]
        public float LabelVisibleDistance = 22f;

        /// <summary>
        /// The closed and cleaning colors override the per-state colors, so they never come from
        /// GetStateColor.
        /// </summary>
        static readonly Color AvailableColor = new Color(0.25f, 0.85f, 0.40f);
        static readonly Color OccupiedColor = new Color(0.30f, 0.55f, 0.95f);
        static readonly Color DirtyColor = new Color(0.65f, 0.40f, 0.18f);
        static readonly Color CleaningColor = new Color(0.95f, 0.85f, 0.25f);
        static readonly Color LockedColor = new Color(0.30f, 0.30f, 0.32f);

        Transform labelRoot;
        Text titleText;
        Text stateText;
        Text requestText;
        /// <summary>
        /// Renderer.material gives this renderer its own material instance, so retinting one room's
        /// light leaves other rooms alone.
        /// </summary>
        Material lightMaterial;
        Camera cachedCamera;
        /// <summary>
        /// Starts at zero, so the first LateUpdate refreshes at once instead of waiting 0.2
        /// seconds.
        /// </summary>
        float refreshTimer;

        void Start()
        {
            if (StatusLight != null) lightMaterial = StatusLight.material;
            Canvas canvas = UIFactory.CreateWorldCanvas(transform, LabelLocalOffset, 2.8f, 1.4f);
            labelRoot = canvas.transform;
            titleText = UIFactory.CreateText(canvas.transform, "Title", "ROOM", 46, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(titleText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f), new Vector2(0, 40), new Vector2(400, 60));
            stateText = UIFactory.CreateText(canvas.transform, "State", string.Empty, 34, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(stateText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f), new Vector2(0, 0), new Vector2(400, 50));
            requestText = UIFactory.CreateText(canvas.transform, "Request", string.Empty, 38, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.25f));
            UIFactory.Place(requestText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f), new Vector2(0, 100), new Vector2(420, 55));
        }

        void LateUpdate()
        {
            // labelRoot is only set in Start, so this also holds updates back until the canvas
            // exists.
            if (Room == null || !Room.IsSpawned || labelRoot == null) return;
            refreshTimer -= Time.deltaTime;
            if (refreshTimer <= 0f)
            {
                // The timer is reset rather than decremented by 0.2, so a long frame delays the
                // next refresh instead of causing catch-up refreshes.
                refreshTimer = 0.2f;
                RefreshLabel();
                RefreshMess();
            }
            // Runs every frame, outside the timer, so the sign does not lag behind a moving
            // camera.
            FaceCamera();
        }

        void RefreshLabel()
        {
            bool locked = !Room.Unlocked.Value;
            RoomState state = Room.State.Value;
            bool cleaning = Room.CleanerCount.Value > 0;
            // Closed wins over cleaning, which wins over state. A locked room with cleaners shows
            // grey, and an unlocked Dirty room with one cleaner shows yellow.
            Color tint = locked ? LockedColor : cleaning ? CleaningColor : GetStateColor(state);

            if (lightMaterial != null) lightMaterial.color = tint;
            if (titleText != null)
            {
                titleText.text = Room.DisplayName.ToUpperInvariant();
                titleText.color = tint;
            }
            // CLOSED comes first. Other states print their enum name in upper case, so Available
            // becomes AVAILABLE, and only Dirty gets custom wording.
            if (stateText != null)
            {
                // While cleaning, progress is cleanliness measured against CleanRequestThreshold
                // (95), as on the prompt's bar, clamped to 0–100%.
                // E.g. cleanliness 57 shows "CLEANING 60%".
                stateText.text = locked ? "CLOSED"
                    : cleaning ? $"CLEANING {Mathf.RoundToInt(Mathf.Clamp01(Room.Cleanliness.Value / HotelRoom.CleanRequestThreshold) * 100f)}%"
                    : state == RoomState.Dirty ? "NEEDS CLEANING" : state.ToString().ToUpperInvariant();
                stateText.color = tint;
            }
            RefreshRequestLine();
        }

        void RefreshRequestLine()
        {
            if (requestText == null) return;
            RequestManager manager = RequestManager.Instance;
            GameContent content = GameContent.Instance;
            // With no manager, no content or no request for this room, the line is hidden rather
            // than left with stale text.
            if (manager == null || content == null || !manager.TryGetRoomRequest(Room.RoomIndex, out RequestData data))
            {
                requestText.gameObject.SetActive(false);
                return;
            }
            RequestDefinition definition = content.GetRequest(data.Type);
            if (definition == null)
            {
                requestText.gameObject.SetActive(false);
                return;
            }
            // Without a NetworkManager, time 0 is used for the countdown.
            double serverTime = NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : 0;
            float remaining = data.SecondsRemaining(serverTime);
            // A request turns red once its remaining fraction falls to or below the definition's
            // urgent fraction.
            bool urgent = data.RemainingFraction(serverTime) <= definition.UrgentFraction;

            requestText.gameObject.SetActive(true);
            // Formats the time as minutes and zero-padded seconds. For example, 125.7 seconds
            // gives "2:05".
            requestText.text = $"{definition.ShortLabel}  {Mathf.FloorToInt(remaining / 60f)}:{Mathf.FloorToInt(remaining % 60f):00}";
            requestText.color = urgent ? new Color(1f, 0.35f, 0.30f) : new Color(1f, 0.85f, 0.25f);
        }

        void RefreshMess()
        {
            if (MessProps == null || MessProps.Length == 0) return;
            // Shown count = round((1 − cleanliness/100) × prop count). With 5 props and
            // cleanliness 40, that is round(3) = 3, so indices 0–2 show. At 100 or above none
            // show, and at 0 or below all show.
            int visible = Mathf.RoundToInt((1f - Mathf.Clamp01(Room.Cleanliness.Value / 100f)) * MessProps.Length);
            for (int i = 0; i < MessProps.Length; i++)
            {
                // Calls SetActive only when the prop's state actually changes.
                if (MessProps[i] != null && MessProps[i].activeSelf != (i < visible)) MessProps[i].SetActive(i < visible);
            }
        }

        /// <summary>
        /// Any state without its own color falls back to white.
        /// </summary>
        static Color GetStateColor(RoomState state) => state switch
        {
            RoomState.Available => AvailableColor,
            RoomState.Occupied => OccupiedColor,
            RoomState.Dirty => DirtyColor,
            _ => Color.white
        };

        void FaceCamera()
        {
            // Fetches Camera.main again when the cached camera was destroyed or disabled, for
            // example after a camera switch.
            if (cachedCamera == null || !cachedCamera.isActiveAndEnabled) cachedCamera = Camera.main;
            if (cachedCamera == null) return;
            bool visible = Vector3.Distance(cachedCamera.transform.position, labelRoot.position) <= LabelVisibleDistance;
            // Distance is taken from the canvas transform, which still has a valid position while
            // the object is inactive, so the sign can reappear.
            if (labelRoot.gameObject.activeSelf != visible) labelRoot.gameObject.SetActive(visible);
            if (!visible) return;
            // The forward vector points away from the camera, which is the direction that shows
            // world-space UI text unmirrored.
            labelRoot.forward = labelRoot.position - cachedCamera.transform.position;
        }
    }
}
