// Stand-in for the Unity engine's GUI input and drawing: records each frame's GUI calls as text and plays back the host's clicks, typing and keys.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Lines of a frame: window titles "== Title ==", labels and boxes as their text (with
    /// "(color R G B)" when tinted), buttons "[Label]", text fields "&lt;Name: text&gt;", toggles
    /// "[x] Label" / "[ ] Label", sliders "&lt;Name = value&gt;". A field or slider is named by
    /// GUI.SetNextControlName, else by the label, box or window title drawn last before it.
    /// The host's actions act on the controls of the last frame and take effect in the next frame.
    /// </summary>
    public static class GuiRecorder
    {
        private sealed class Control
        {
            public string kind, key;
            public int occurrence;
            public bool named; // key is a name from GUI.SetNextControlName
            public string Id { get { return kind + "\n" + key + "\n" + occurrence; } }
        }

        private static readonly List<string> s_lines = new List<string>();
        private static List<Control> s_controls = new List<Control>();
        private static List<Control> s_lastControls = new List<Control>();
        private static readonly Dictionary<string, int> s_counts = new Dictionary<string, int>();
        private static Dictionary<string, object> s_pending = new Dictionary<string, object>();
        private static Dictionary<string, object> s_active = new Dictionary<string, object>();
        private static KeyCode s_pendingKey = KeyCode.None;
        private static string s_pendingFocus;
        private static string s_lastText = string.Empty;

        internal static string s_nextName;
        internal static string s_focused = string.Empty;
        internal static Event s_event = new Event { type = EventType.Repaint };

        public static string LastFrameText { get; private set; } = string.Empty;

        static GuiRecorder()
        {
            EngineLoop.BeforeGui += BeginFrame;
            EngineLoop.AfterGui += EndFrame;
        }

        private static void BeginFrame()
        {
            s_lines.Clear();
            s_controls = new List<Control>();
            s_counts.Clear();
            s_lastText = string.Empty;
            s_nextName = null;
            s_active = s_pending;
            s_pending = new Dictionary<string, object>();
            if (s_pendingFocus != null)
                s_focused = s_pendingFocus;
            s_pendingFocus = null;
            s_event = s_pendingKey == KeyCode.None
                ? new Event { type = EventType.Repaint }
                : new Event { type = EventType.KeyDown, keyCode = s_pendingKey };
            s_pendingKey = KeyCode.None;
        }

        private static void EndFrame()
        {
            LastFrameText = string.Join("\n", s_lines);
            s_lastControls = s_controls;
            s_active.Clear();
            s_event = new Event { type = EventType.Repaint };
        }

        // Host: press the n-th (1-based) button with that text (else whose text starts with it) in the next frame.
        public static bool Click(string label, int n)
        {
            return Arm("button", label, n, true);
        }

        // Host: the field named so returns this text in the next frame, and gets the keyboard focus.
        public static bool Type(string field, string text)
        {
            Control c = Find("field", field, 1);
            if (c == null)
                return false;
            s_pending[c.Id] = text;
            s_pendingFocus = c.named ? c.key : string.Empty;
            return true;
        }

        // Host: the toggle with that label returns the opposite of its value in the next frame.
        public static bool Toggle(string label)
        {
            return Arm("toggle", label, 1, true);
        }

        // Host: the slider drawn after the label starting with LABEL returns this value in the next frame.
        public static bool Slider(string label, float value)
        {
            return Arm("slider", label, 1, value);
        }

        // Host: every OnGUI of the next frame sees a KeyDown event for this key.
        public static void KeyEvent(KeyCode key)
        {
            s_pendingKey = key;
        }

        private static bool Arm(string kind, string name, int n, object value)
        {
            Control c = Find(kind, name, n);
            if (c == null)
                return false;
            s_pending[c.Id] = value;
            return true;
        }

        private static Control Find(string kind, string name, int n)
        {
            List<Control> matches = s_lastControls.FindAll(c => c.kind == kind && c.key == name);
            if (matches.Count == 0)
                matches = s_lastControls.FindAll(c => c.kind == kind && c.key.StartsWith(name, StringComparison.Ordinal));
            return n >= 1 && n <= matches.Count ? matches[n - 1] : null;
        }

        // Registers a control and returns the host's action armed for it this frame, if any; the
        // caller then records the control's line.
        private static object Draw(string kind, string key)
        {
            bool named = s_nextName != null;
            s_nextName = null;
            string countKey = kind + "\n" + key;
            int count;
            s_counts.TryGetValue(countKey, out count);
            s_counts[countKey] = count + 1;
            var control = new Control { kind = kind, key = key, occurrence = count + 1, named = named };
            s_controls.Add(control);
            object action;
            if (s_active.TryGetValue(control.Id, out action))
                s_active.Remove(control.Id);
            return action;
        }

        private static string NextFieldName()
        {
            return s_nextName ?? s_lastText.Trim().TrimEnd(':').TrimEnd();
        }

        internal static void Title(string text)
        {
            s_lines.Add("== " + text + " ==");
            if (!string.IsNullOrEmpty(text))
                s_lastText = text;
        }

        internal static void Text(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            s_lastText = text;
            Color c = GUI.color;
            Color content = GUI.contentColor;
            float r = c.r * content.r, g = c.g * content.g, b = c.b * content.b;
            if (r == 1f && g == 1f && b == 1f)
                s_lines.Add(text);
            else
                s_lines.Add(text + string.Format(CultureInfo.InvariantCulture, " (color {0:0.00} {1:0.00} {2:0.00})", r, g, b));
        }

        internal static bool Button(string text)
        {
            bool clicked = Draw("button", text) != null;
            s_lines.Add("[" + text + "]");
            return clicked;
        }

        // maskChar is '\0' for a plain field.
        internal static string Field(string text, char maskChar)
        {
            string name = NextFieldName();
            string result = (string)Draw("field", name) ?? text;
            s_lines.Add("<" + name + ": " + (maskChar == '\0' ? result : new string(maskChar, result.Length)) + ">");
            return result;
        }

        internal static bool Toggle(bool value, string text)
        {
            bool result = Draw("toggle", text) != null ? !value : value;
            s_lines.Add((result ? "[x] " : "[ ] ") + text);
            return result;
        }

        internal static float Slider(float value, float leftValue, float rightValue)
        {
            string name = NextFieldName();
            object set = Draw("slider", name);
            float result = set != null ? Mathf.Clamp((float)set, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue)) : value;
            s_lines.Add("<" + name + " = " + result.ToString("0.##", CultureInfo.InvariantCulture) + ">");
            return result;
        }
    }
}
