/*
 * Mirrors one networked guest on screen without writing back to it. Start builds a label canvas,
 * and then every LateUpdate does three things. It reapplies archetype tints, scale and an
 * accessory only when the archetype index changes. It refreshes the label text and bar about every
 * 0.15 seconds. It hides the label beyond a distance from the main camera and turns it to face
 * that camera. The tints reach per-renderer material copies, which OnDestroy destroys.
 */
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.UI;
using UnityEngine;
using UnityEngine.UI;

namespace HotelTogether.Guests
{
    // Purely visual layer over a Guest's networked state. Builds a billboard world-space
    // canvas with name, mood and a satisfaction/patience bar -- all read-only reflections
    // of server state -- plus archetype accessories and tints.
    public class GuestVisuals : MonoBehaviour
    {
        public Guest Guest;

        public Renderer BodyRenderer;
        public Renderer[] SecondaryRenderers;
        public Renderer HeadRenderer;
        public Transform AccessoryAnchor;
        public Transform ScaleRoot;

        public Vector3 LabelLocalOffset = new Vector3(0f, 2.25f, 0f);
        public float LabelVisibleDistance = 20f;

        /// <summary>
        /// Null until Start builds the canvas; LateUpdate checks it to skip frames that run before
        /// the label exists.
        /// </summary>
        private Transform _labelRoot;
        private Text _nameText;
        private Text _moodText;
        private Image _barBackground;
        private Image _barFill;
        private Camera _camera;

        private GameObject _accessory;
        /// <summary>
        /// -1 means no archetype applied yet, so the first valid index always differs and triggers
        /// tinting.
        /// </summary>
        private int _appliedArchetype = -1;
        /// <summary>
        /// Starts at zero, so the first eligible LateUpdate refreshes the label immediately.
        /// </summary>
        private float _refreshTimer;

        private void Start()
        {
            var canvas = UIFactory.CreateWorldCanvas(transform, LabelLocalOffset, 2.6f, 1.3f);
            _labelRoot = canvas.transform;

            _nameText = UIFactory.CreateText(canvas.transform, "Name", "Guest", 40, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(_nameText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f),
                new Vector2(0f, 10f), new Vector2(400f, 55f));

            _moodText = UIFactory.CreateText(canvas.transform, "Mood", string.Empty, 34, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Place(_moodText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0f),
                new Vector2(0f, -32f), new Vector2(400f, 45f));

            // Thin satisfaction / patience bar: a dark backing track with a colored fill
            // anchored to it, so it shrinks toward its left edge as the value falls.
            _barBackground = UIFactory.CreateImage(canvas.transform, "BarBackground",
                new Color(0f, 0f, 0f, 0.65f));
            UIFactory.Place(_barBackground.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 1f),
                new Vector2(0f, 8f), new Vector2(220f, 18f));

            // The fill is stretched to cover its parent with zero offsets. RefreshLabel then sets
            // the width by moving only anchorMax.x, so a value of 0.55 fills 55% of the track from
            // the left.
            _barFill = UIFactory.CreateImage(_barBackground.transform, "BarFill", Color.green);
            _barFill.rectTransform.anchorMin = Vector2.zero;
            _barFill.rectTransform.anchorMax = Vector2.one;
            _barFill.rectTransform.offsetMin = Vector2.zero;
            _barFill.rectTransform.offsetMax = Vector2.zero;
        }

        private void LateUpdate()
        {
            if (Guest == null || !Guest.IsSpawned || _labelRoot == null) return;

            // Cheap on most frames: it returns at once unless the networked archetype index
            // changed.
            ApplyArchetypeVisuals();

            _refreshTimer -= Time.deltaTime;
            if (_refreshTimer <= 0f)
            {
                _refreshTimer = 0.15f; // only needs to keep up with gradual mood changes
                RefreshLabel();
            }

            FaceCamera();
        }

        private void OnDestroy()
        {
            // The per-object materials that tinting made are not freed with the guest.
            if (_appliedArchetype < 0) return;
            if (BodyRenderer != null) Destroy(BodyRenderer.material);
            if (HeadRenderer != null) Destroy(HeadRenderer.material);
            if (SecondaryRenderers != null)
            {
                foreach (Renderer renderer in SecondaryRenderers)
                    if (renderer != null) Destroy(renderer.material);
            }
            // The accessory object itself is parented under AccessoryAnchor. Only its material
            // copy is destroyed here.
            if (_accessory != null) Destroy(_accessory.GetComponent<Renderer>().material);
        }

        private void ApplyArchetypeVisuals()
        {
            int index = Guest.ArchetypeIndex.Value;
            if (index == _appliedArchetype) return;

            var config = Guest.Archetype;
            // _appliedArchetype is updated only after a config is found. If Archetype is not yet
            // resolvable, the index is retried on the next frame.
            if (config == null) return;
            _appliedArchetype = index;

            if (BodyRenderer != null)
                BodyRenderer.material.color = config.BodyColor;

            // Clothes get a darkened, muted take on the body color.
            if (SecondaryRenderers != null)
            {
                // Scaling a Color also scales its alpha. Red body (1,0,0,1) gives (0.45,0,0,0.45),
                // and lerping 55% toward the gray gives roughly (0.285,0.088,0.11,0.75). The next
                // line then forces alpha back to opaque.
                Color clothes = Color.Lerp(config.BodyColor * 0.45f, new Color(0.15f, 0.16f, 0.2f), 0.55f);
                clothes.a = 1f;
                for (int i = 0; i < SecondaryRenderers.Length; i++)
                {
                    if (SecondaryRenderers[i] != null)
                        SecondaryRenderers[i].material.color = clothes;
                }
            }

            if (HeadRenderer != null)
                HeadRenderer.material.color = Color.Lerp(new Color(0.92f, 0.72f, 0.58f), config.BodyColor, 0.15f);

            if (ScaleRoot != null)
                ScaleRoot.localScale = Vector3.one * config.BodyScale;

            BuildAccessory(config);
        }

        // Each accessory is a different primitive, which is the cheapest way to say
        // "one of them has a hat" from across the hall without authoring a whole cast.
        private void BuildAccessory(GuestArchetype archetype)
        {
            if (AccessoryAnchor == null) return;

            // An archetype change replaces the old accessory rather than stacking a second one.
            if (_accessory != null)
            {
                Destroy(_accessory);
                _accessory = null;
            }

            if (archetype.Accessory == GuestAccessory.None) return;

            // Camera and Headphones use spheres; Hat, Crown, Backpack and Briefcase use cubes,
            // stretched by the scales below.
            PrimitiveType shape = archetype.Accessory == GuestAccessory.Camera
                                  || archetype.Accessory == GuestAccessory.Headphones
                ? PrimitiveType.Sphere
                : PrimitiveType.Cube;
            _accessory = GameObject.CreatePrimitive(shape);
            _accessory.name = $"Accessory_{archetype.Accessory}";
            // Cosmetic only; no collider needed.
            Destroy(_accessory.GetComponent<Collider>());
            // worldPositionStays is false, so the localPosition and localScale set below are
            // relative to AccessoryAnchor.
            _accessory.transform.SetParent(AccessoryAnchor, false);

            switch (archetype.Accessory)
            {
                case GuestAccessory.Hat:
                    _accessory.transform.localPosition = new Vector3(0f, 0.16f, 0f);
                    _accessory.transform.localScale = new Vector3(0.5f, 0.12f, 0.5f);
                    SetColor(_accessory, new Color(0.15f, 0.15f, 0.2f));
                    break;

                case GuestAccessory.Crown:
                    _accessory.transform.localPosition = new Vector3(0f, 0.2f, 0f);
                    _accessory.transform.localScale = new Vector3(0.38f, 0.16f, 0.38f);
                    SetColor(_accessory, new Color(1f, 0.85f, 0.25f));
                    break;

                case GuestAccessory.Backpack:
                    // Hangs off the back of the capsule, hidden from the front so it reads as worn.
                    _accessory.transform.localPosition = new Vector3(0f, -0.35f, -0.28f);
                    _accessory.transform.localScale = new Vector3(0.36f, 0.42f, 0.22f);
                    SetColor(_accessory, new Color(0.3f, 0.5f, 0.35f));
                    break;

                case GuestAccessory.Briefcase:
                    // Low and off to the side so it reads as carried, not worn.
                    _accessory.transform.localPosition = new Vector3(0.34f, -0.62f, 0f);
                    _accessory.transform.localScale = new Vector3(0.14f, 0.3f, 0.36f);
                    SetColor(_accessory, new Color(0.25f, 0.18f, 0.12f));
                    break;

                case GuestAccessory.Camera:
                    _accessory.transform.localPosition = new Vector3(0f, -0.18f, 0.24f);
                    _accessory.transform.localScale = Vector3.one * 0.18f;
                    SetColor(_accessory, new Color(0.1f, 0.1f, 0.12f));
                    break;

                case GuestAccessory.Headphones:
                    _accessory.transform.localPosition = new Vector3(0f, 0.06f, 0f);
                    _accessory.transform.localScale = new Vector3(0.44f, 0.16f, 0.44f);
                    SetColor(_accessory, new Color(0.85f, 0.25f, 0.35f));
                    break;
            }
        }

        private static void SetColor(GameObject target, Color color)
        {
            var renderer = target.GetComponent<Renderer>();
            // Reading .material gives this renderer its own material instance, so the color does
            // not spread to other objects sharing the original.
            if (renderer != null) renderer.material.color = color;
        }

        private void RefreshLabel()
        {
            var archetype = Guest.Archetype;
            bool vip = archetype != null && archetype.IsVip;

            if (_nameText != null)
            {
                // The VIP prefix and gold color come only from the archetype's IsVip flag; a
                // missing archetype shows a plain white name.
                _nameText.text = vip ? $"VIP {Guest.GuestName}" : Guest.GuestName;
                _nameText.color = vip ? new Color(1f, 0.85f, 0.3f) : Color.white;
            }

            if (_moodText != null)
            {
                _moodText.text = DescribeState(Guest.State.Value, Guest.Satisfaction.Value);
                _moodText.color = MoodColor(Guest.Satisfaction.Value);
            }

            if (_barFill != null && _barBackground != null)
            {
                // While queueing this tracks patience; everywhere else, satisfaction.
                float value = Guest.IsQueueing ? Guest.Patience01.Value : Guest.Satisfaction.Value / 100f;
                // Clamped so the fill never overflows or inverts the track. Satisfaction 130 would
                // otherwise set anchorMax.x to 1.3.
                _barFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(value), 1f);
                // Red at 0, green at 1. A queueing guest at 0.5 patience gets the halfway blend,
                // and Color.Lerp clamps its t to 0..1.
                _barFill.color = Color.Lerp(new Color(0.9f, 0.25f, 0.2f), new Color(0.35f, 0.85f, 0.4f), value);
            }
        }

        private static string DescribeState(GuestState state, float satisfaction)
        {
            switch (state)
            {
                case GuestState.Entering: return "arriving";
                case GuestState.WalkingToReception: return "heading to reception";
                case GuestState.WaitingForCheckIn: return "waiting to check in";
                case GuestState.WalkingToRoom: return "going to the room";
                // Only a guest staying in a room gets a satisfaction-graded mood. 70 and above is
                // happy, 40 to just under 70 is annoyed, and anything lower is furious.
                case GuestState.StayingInRoom:
                    if (satisfaction >= 70f) return "happy";
                    if (satisfaction >= 40f) return "getting annoyed";
                    return "furious";
                case GuestState.CheckingOut: return "checking out";
                case GuestState.Leaving:
                    // A satisfaction of 10 or lower at departure reads as storming off. For
                    // example, 10 storms off while 10.5 just leaves.
                    return satisfaction <= 10f ? "storming off" : "leaving";
                default: return string.Empty;
            }
        }

        private static Color MoodColor(float satisfaction)
        {
            // Moves from coral at satisfaction 0 to pale green at 100. 50 gives the midpoint, and
            // values outside 0..100 are clamped.
            return Color.Lerp(new Color(1f, 0.4f, 0.35f), new Color(0.75f, 0.95f, 0.8f),
                Mathf.Clamp01(satisfaction / 100f));
        }

        private void FaceCamera()
        {
            // Camera.main is cached and looked up again only when the cached camera is gone or
            // disabled, such as after a camera switch.
            if (_camera == null || !_camera.isActiveAndEnabled)
                _camera = Camera.main;
            if (_camera == null) return;

            bool inRange = Vector3.Distance(_camera.transform.position, _labelRoot.position) <= LabelVisibleDistance;
            // SetActive runs only when visibility actually changes, not every frame. With the
            // default 20, a label 20.0 units away still shows.
            if (_labelRoot.gameObject.activeSelf != inRange)
                _labelRoot.gameObject.SetActive(inRange);
            if (!inRange) return;

            // Forward points from the camera through the label. That is the orientation in which a
            // world-space canvas shows its front, unmirrored, to the viewer.
            _labelRoot.forward = _labelRoot.position - _camera.transform.position;
        }
    }
}
