/*
 * Each builder makes a child through CreateRect and adds components to it, so images, texts, bars,
 * buttons and input fields all start as a bare RectTransform at the parent's origin. Place and
 * Stretch then set anchors and size on what was built. All text shares one built-in font, loaded
 * on first use and kept in a static field.
 */
using System;
using HotelTogether.Audio;
using HotelTogether.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace HotelTogether.UI
{
    // Builds the uGUI objects for the screens and the world labels at runtime.
    // Layout is in pixels of a 1920x1080 reference screen.
    public static class UIFactory
    {
        // World labels are laid out in pixels; this many pixels make one metre.
        private const float WorldPixelsPerMetre = 160f;

        private static Font _font;

        private static Font DefaultFont
        {
            get
            {
                // Unity's overloaded null check also treats a destroyed font as null, so it would
                // be loaded again rather than returned dead.
                if (_font == null)
                {
                    _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                }
                return _font;
            }
        }

        public static void EnsureEventSystem()
        {
            // Only active EventSystems are found, so calling this again adds nothing while one is
            // running.
            if (UnityEngine.Object.FindObjectsByType<EventSystem>(FindObjectsSortMode.None).Length > 0)
            {
                return;
            }
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            // The project reads input through the Input System, so the UI does too.
            go.AddComponent<InputSystemUIInputModule>();
        }

        public static Canvas CreateScreenCanvas(string name, int sortingOrder, Transform parent)
        {
            RectTransform rect = CreateRect(parent, name);
            var canvas = rect.gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = rect.gameObject.AddComponent<CanvasScaler>();
            // With the match halfway between width and height, the scale is the geometric mean of
            // both ratios: a 2560x1080 screen gives sqrt(2560/1920 × 1080/1080) ≈ 1.15, so a
            // 100-pixel panel covers about 115 screen pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // Without a raycaster on the canvas, buttons and input fields on it would not receive
            // pointer clicks.
            rect.gameObject.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        // A label canvas about width x height metres at a local offset; callers turn it to the camera.
        public static Canvas CreateWorldCanvas(Transform parent, Vector3 localOffset, float width, float height)
        {
            RectTransform rect = CreateRect(parent, "WorldCanvas");
            var canvas = rect.gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            rect.localPosition = localOffset;
            // For width 2 and height 0.5 the rect is 320x80 pixels; scaling by 1/160 brings it
            // back to 2 by 0.5 metres, and a size 32 font stands 0.2 metres tall.
            rect.sizeDelta = new Vector2(width, height) * WorldPixelsPerMetre;
            rect.localScale = Vector3.one / WorldPixelsPerMetre;
            return canvas;
        }

        public static RectTransform CreatePanel(Transform parent, string name, Color color)
        {
            return CreateImage(parent, name, color).rectTransform;
        }

        // A single line that is never wrapped or cut off.
        public static Text CreateText(Transform parent, string name, string text, int fontSize, TextAnchor alignment, Color color)
        {
            Text label = CreateLabel(parent, name, text, fontSize, alignment, color);
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            return label;
        }

        // Wraps at the rect's width and grows past its height rather than cutting lines.
        public static Text CreateWrappedText(Transform parent, string name, string text, int fontSize, TextAnchor alignment, Color color)
        {
            Text label = CreateLabel(parent, name, text, fontSize, alignment, color);
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            return label;
        }

        public static Image CreateImage(Transform parent, string name, Color color)
        {
            var image = CreateRect(parent, name).gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        // Returns the background; the fill stretches over it and SetBarFill narrows it from the right.
        public static Image CreateBar(Transform parent, string name, Color background, Color fillColor, out Image fill)
        {
            Image back = CreateImage(parent, name, background);
            // The fill is the background's child, so it draws over it, and stretching with no
            // inset makes it cover the whole bar until SetBarFill narrows it.
            fill = CreateImage(back.transform, "Fill", fillColor);
            Stretch(fill.rectTransform);
            return back;
        }

        public static void SetBarFill(Image fill, float fraction)
        {
            // The right anchor moves to the fraction of the bar's width, and the zero offsets from
            // Stretch keep the edge there: 0.25 fills the left quarter, and 1.5 clamps to a full
            // bar.
            fill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(fraction), 1f);
        }

        // Every button click plays the UI click sound before its action runs.
        public static Button CreateButton(Transform parent, string name, string label, Color color, Action onClick, int fontSize)
        {
            Image image = CreateImage(parent, name, color);
            var button = image.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            Stretch(CreateText(image.transform, "Label", label, fontSize, TextAnchor.MiddleCenter, UIStyle.TextPrimary).rectTransform);
            button.onClick.AddListener(() =>
            {
                // The onClick action is invoked without a check, so it must not be null.
                AudioManager.Play(SoundId.UiClick, 0.5f);
                onClick();
            });
            return button;
        }

        public static InputField CreateInputField(Transform parent, string name, string initialText, Color background, string placeholder)
        {
            Image image = CreateImage(parent, name, background);
            var field = image.gameObject.AddComponent<InputField>();
            field.targetGraphic = image;

            // The placeholder is added before the text, so typed text draws over it; both sit 12
            // pixels inside the field.
            Text hint = CreateWrappedText(image.transform, "Placeholder", placeholder, 24, TextAnchor.MiddleLeft, UIStyle.TextMuted);
            Stretch(hint.rectTransform, 12f);
            Text text = CreateWrappedText(image.transform, "Text", string.Empty, 24, TextAnchor.MiddleLeft, UIStyle.TextPrimary);
            // Tags the player types show as typed instead of being read as rich-text styling.
            text.supportRichText = false;
            Stretch(text.rectTransform, 12f);

            field.textComponent = text;
            field.placeholder = hint;
            // Set after the text component and placeholder are wired, so the initial text shows in
            // the field.
            field.text = initialText;
            return field;
        }

        public static void Place(Transform target, Vector2 anchor, Vector2 pivot, Vector2 anchoredPosition, Vector2 size)
        {
            // The cast throws for a plain Transform, so the target must be an object built through
            // CreateRect. With anchor (0.5, 1), pivot (0.5, 1), position (0, -40) and size (600,
            // 80), a 600x80 box hangs with its top centre 40 pixels below the parent's top centre.
            var rect = (RectTransform)target;
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;
        }

        public static void Stretch(RectTransform rect, float inset = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // An inset of 12 on a 400x60 parent leaves a 376x36 area.
            rect.offsetMin = new Vector2(inset, inset);
            rect.offsetMax = new Vector2(-inset, -inset);
        }

        internal static RectTransform CreateRect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            // Passing false keeps the local position, rotation and scale, so the new child sits at
            // the parent's origin instead of holding its world position.
            rect.SetParent(parent, false);
            return rect;
        }

        private static Text CreateLabel(Transform parent, string name, string text, int fontSize, TextAnchor alignment, Color color)
        {
            var label = CreateRect(parent, name).gameObject.AddComponent<Text>();
            label.font = DefaultFont;
            label.text = text;
            label.fontSize = fontSize;
            label.alignment = alignment;
            label.color = color;
            // Lines past the rect's height still draw, below or above it by the alignment.
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }
    }
}
