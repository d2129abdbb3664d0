// The stand-in Unity player's typed commands, one a line, standing in for the mouse, keyboard and screen:
//   click <button label or name>   invokes the active, interactable Button whose label or GameObject name (or
//                                  Parent/Name path) matches, case-insensitive, unless a full-screen panel drawn
//                                  over it blocks the pointer
//   type <field> <text>            sets the text of the active, interactable, uncovered InputField whose GameObject
//                                  name or placeholder matches
//   key <key>                      presses a key for one frame (down one frame, up the next): w, e, q, g, 1, esc...
//   hold <key> <seconds>           holds a key down that long
//   look <dx> <dy>                 mouse movement for one frame, then one more frame (dx > 0 turns right, dy > 0 up)
//   wait <seconds>                 keeps the loop running that long
//   screen                         prints the active UI: texts, [buttons], {input fields}, bars, and the world
//                                  labels in view once the player's own camera is live
//   quit                           closes the window (Application.Quit)
// Lines that are empty or start with # are skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HotelTogether.Hotel;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityPlayer
{
    public sealed class Commands
    {
        private readonly FrameLoop loop;
        private readonly bool echo;

        public Commands(FrameLoop loop, bool echo)
        {
            this.loop = loop;
            this.echo = echo;
        }

        public void Execute(string line)
        {
            string text = line.Trim();
            if (text.Length == 0 || text.StartsWith("#"))
            {
                return;
            }

            if (echo)
            {
                Console.WriteLine("> " + text);
            }

            try
            {
                Run(text);
            }
            catch (Exception exception)
            {
                // As Unity's event system does, a failing handler is logged and the loop goes on.
                Debug.LogException(exception);
            }
        }

        private void Run(string text)
        {
            int space = text.IndexOf(' ');
            string verb = (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? string.Empty : text.Substring(space + 1).Trim();
            string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "click":
                    Click(rest);
                    loop.Frame();
                    break;
                case "type":
                    Type(words);
                    loop.Frame();
                    break;
                case "key" when words.Length == 1 && TryKey(words[0], out Key key):
                    Keyboard.current.SetKey(key, true);
                    loop.Frame();
                    Keyboard.current.SetKey(key, false);
                    loop.Frame();
                    break;
                case "hold" when words.Length == 2 && TryKey(words[0], out Key key) && TryNumber(words[1], out float seconds):
                    Keyboard.current.SetKey(key, true);
                    loop.RunFor(seconds);
                    Keyboard.current.SetKey(key, false);
                    loop.Frame();
                    break;
                case "look" when words.Length == 2 && TryNumber(words[0], out float dx) && TryNumber(words[1], out float dy):
                    Mouse.current.SetDelta(new Vector2(dx, dy));
                    loop.Frame();
                    loop.Frame();
                    break;
                case "wait" when words.Length == 1 && TryNumber(words[0], out float wait):
                    loop.RunFor(wait);
                    break;
                case "screen":
                    Console.Write(ScreenText());
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    Console.WriteLine("? " + text + "  (commands: click <button>, type <field> <text>, key <key>, hold <key> <s>, look <dx> <dy>, wait <s>, screen, quit)");
                    break;
            }
        }

        // ---------------------------------------------------------------- mouse

        private static void Click(string target)
        {
            List<Node> nodes = ScreenNodes();
            List<Node> matches = nodes.Where(n => n.Button != null &&
                (Same(Label(n.Button), target) || Same(n.Go.name, target) || Same(Path(n.Go), target))).ToList();
            // A button is found by its label, name or Parent/Name path rather than by a pointer
            // position on screen, as a real click in Unity would use. When several buttons match,
            // the first one in drawing order that is interactable and not covered is taken, not
            // the topmost one.
            Node hit = matches.FirstOrDefault(n => n.Button.IsInteractable() && !Blocked(nodes, n));
            if (hit == null)
            {
                Console.WriteLine(matches.Count == 0 ? $"no button '{target}' on screen"
                    : $"button '{target}' is {(matches[0].Button.IsInteractable() ? "covered by another panel" : "not interactable")}");
                return;
            }

            // Only onClick fires. A real click through Unity's EventSystem would also send the
            // pointer enter, down, up and click events, so other components listening for those
            // events get nothing here.
            hit.Button.onClick.Invoke();
        }

        private static void Type(string[] words)
        {
            List<Node> nodes = ScreenNodes();
            var fields = nodes.Where(n => n.Field != null).ToList();
            // The longest run of leading words that names a field; the rest is the text.
            for (int count = words.Length; count >= 1; count--)
            {
                string name = string.Join(" ", words.Take(count));
                Node node = fields.FirstOrDefault(n => Same(n.Go.name, name) || Same((n.Field.placeholder as Text)?.text, name));
                if (node == null)
                {
                    continue;
                }

                if (!node.Field.IsInteractable() || node.Field.readOnly || Blocked(nodes, node))
                {
                    Console.WriteLine($"field '{name}' is {(Blocked(nodes, node) ? "covered by another panel" : "not interactable")}");
                    return;
                }

                // The whole text is set in one assignment. Unlike keyboard typing in Unity, the
                // field gets no selection, no per-character input and no end-of-edit step when
                // focus leaves it.
                node.Field.text = string.Join(" ", words.Skip(count));
                return;
            }

            Console.WriteLine($"no input field '{(words.Length > 0 ? words[0] : string.Empty)}' on screen");
        }

        // ---------------------------------------------------------------- screen

        private static string ScreenText()
        {
            var output = new StringBuilder("---- screen ----\n");
            List<Node> nodes = ScreenNodes();
            foreach (Node node in nodes)
            {
                string indent = new string(' ', 2 + 2 * Mathf.Clamp(node.Depth - 2, 0, 4));
                if (node.Field != null)
                {
                    string placeholder = (node.Field.placeholder as Text)?.text;
                    output.Append($"{indent}{{{node.Go.name}: \"{node.Field.textComponent?.text ?? node.Field.text}\"")
                        .Append(string.IsNullOrEmpty(node.Field.text) && !string.IsNullOrEmpty(placeholder) ? $" ({placeholder})" : string.Empty)
                        .Append(!node.Field.IsInteractable() ? "} disabled\n" : Blocked(nodes, node) ? "} covered\n" : "}\n");
                }
                else if (node.Button != null)
                {
                    output.Append($"{indent}[{Label(node.Button)}] ({Path(node.Go)})")
                        .Append(!node.Button.IsInteractable() ? " disabled" : Blocked(nodes, node) ? " covered" : string.Empty).Append('\n');
                }
                else if (node.Text != null)
                {
                    foreach (string textLine in node.Text.text.Split('\n'))
                    {
                        output.Append(indent).Append(textLine).Append('\n');
                    }
                }
                else if (node.Fill != null)
                {
                    output.Append($"{indent}[bar {Mathf.RoundToInt(node.Fill.rectTransform.anchorMax.x * 100f)}%]\n");
                }
            }

            // A full-screen panel (menu, lobby, pause) hides the world behind it.
            if (!nodes.Any(n => n.FullScreenBlocker))
            {
                AppendWorldLabels(output);
            }

            return output.ToString();
        }

        /// <summary>World-space labels (room signs, guests, the reception board) in front of the player's own camera.</summary>
        private static void AppendWorldLabels(StringBuilder output)
        {
            Camera view = Camera.main;
            if (view == null || view.GetComponent<SceneMenuCamera>() != null)
            {
                return;
            }

            Vector3 eye = view.transform.position;
            var labels = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.renderMode == RenderMode.WorldSpace && c.isActiveAndEnabled)
                .Select(c => (canvas: c, distance: Vector3.Distance(eye, c.transform.position)))
                .Where(l => l.distance <= 25f && Vector3.Angle(view.transform.forward, l.canvas.transform.position - eye) <= 60f)
                .OrderBy(l => l.distance).ToList();
            if (labels.Count == 0)
            {
                return;
            }

            output.Append("  -- in view --\n");
            foreach (var (canvas, distance) in labels)
            {
                var texts = canvas.GetComponentsInChildren<Text>().Where(t => t.enabled && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text);
                output.Append($"  {canvas.transform.root.name.Replace("(Clone)", string.Empty)} ({distance:0} m): {string.Join(" | ", texts)}\n");
            }
        }

        private sealed class Node
        {
            public GameObject Go;
            public int Depth;
            public Button Button;
            public InputField Field;
            public Text Text;
            public Image Fill;
            public bool FullScreenBlocker;
        }

        /// <summary>The active objects under the screen-space canvases, in drawing order (later draws over earlier).</summary>
        private static List<Node> ScreenNodes()
        {
            var nodes = new List<Node>();
            var canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.renderMode != RenderMode.WorldSpace && c.isActiveAndEnabled && c.isRootCanvas)
                .OrderBy(c => c.sortingOrder);
            foreach (Canvas canvas in canvases)
            {
                Visit(canvas.transform, 0, true, nodes);
            }

            return nodes;
        }

        private static void Visit(Transform transform, int depth, bool fullScreen, List<Node> nodes)
        {
            GameObject go = transform.gameObject;
            if (!go.activeInHierarchy)
            {
                return;
            }

            var rect = transform as RectTransform;
            fullScreen &= depth == 0 || (rect != null && rect.anchorMin == Vector2.zero && rect.anchorMax == Vector2.one);
            var graphic = go.GetComponent<Graphic>();
            var node = new Node
            {
                Go = go,
                Depth = depth,
                Button = Active(go.GetComponent<Button>()),
                Field = Active(go.GetComponent<InputField>()),
                Text = Active(go.GetComponent<Text>()),
                Fill = go.name.EndsWith("Fill") ? Active(go.GetComponent<Image>()) : null,
                FullScreenBlocker = depth > 0 && fullScreen && graphic != null && graphic.isActiveAndEnabled && graphic.raycastTarget,
            };
            if (node.Text != null && string.IsNullOrWhiteSpace(node.Text.text))
            {
                node.Text = null;
            }

            nodes.Add(node);
            if (node.Button != null || node.Field != null)
            {
                return;
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                Visit(transform.GetChild(i), depth + 1, fullScreen, nodes);
            }
        }

        /// <summary>Covered when a full-screen panel that takes the pointer is drawn after it.</summary>
        private static bool Blocked(List<Node> nodes, Node node)
        {
            // Only a later full-screen panel that takes raycasts counts as cover. Unity's
            // GraphicRaycaster lets any raycast-target graphic drawn over the pointer take the
            // click, however small that graphic is.
            for (int i = nodes.IndexOf(node) + 1; i < nodes.Count; i++)
            {
                if (nodes[i].FullScreenBlocker)
                {
                    return true;
                }
            }

            return false;
        }

        private static T Active<T>(T behaviour) where T : Behaviour => behaviour != null && behaviour.isActiveAndEnabled ? behaviour : null;

        private static string Label(Button button) =>
            string.Join(" ", button.GetComponentsInChildren<Text>().Where(t => t.enabled).Select(t => t.text.Trim())).Trim();

        private static string Path(GameObject go) => go.transform.parent != null ? go.transform.parent.name + "/" + go.name : go.name;

        private static bool Same(string a, string b) => a != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        // ---------------------------------------------------------------- keyboard

        private static bool TryKey(string name, out Key key)
        {
            string n = name.ToLowerInvariant();
            if (n.Length == 1 && char.IsDigit(n[0]))
            {
                n = "digit" + n;
            }

            n = n switch { "esc" => "escape", _ => n };
            if (Enum.TryParse(n, true, out key) && key != Key.None)
            {
                return true;
            }

            Console.WriteLine($"unknown key '{name}'");
            return false;
        }

        private static bool TryNumber(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
