// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, skins, styles, events).
using System;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();

        // Draws the window's contents right away; only the title is recorded for the window itself.
        // Layout groups left open by the window are reported as the engine does.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GuiRecorder.Title(text);
            int depth = GUILayout.s_depth;
            func(id);
            if (GUILayout.s_depth != depth)
                Debug.LogError("GUI Error: Invalid GUILayout state in " + text + " view. Verify that all layout Begin/End calls match");
            GUILayout.s_depth = depth;
            // Returns the rect it was given, so the window never moves here, unlike Unity, where
            // the returned rect can change after the window is dragged.
            return clientRect;
        }

        public static void Label(Rect position, string text) { GuiRecorder.Text(text); }
        public static void Box(Rect position, string text) { GuiRecorder.Text(text); }
        public static bool Button(Rect position, string text) { return GuiRecorder.Button(text); }
        public static bool Button(Rect position, string text, GUIStyle style) { return GuiRecorder.Button(text); }

        public static void SetNextControlName(string name) { GuiRecorder.s_nextName = name; }
        public static void FocusControl(string name) { GuiRecorder.s_focused = name ?? string.Empty; }
        public static string GetNameOfFocusedControl() { return GuiRecorder.s_focused; }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) { GuiRecorder.Text(text); }
        public static void Box(string text, params GUILayoutOption[] options) { GuiRecorder.Text(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GuiRecorder.Button(text); }
        public static string TextField(string text, params GUILayoutOption[] options) { return GuiRecorder.Field(text, '\0'); }
        public static string PasswordField(string password, char maskChar, params GUILayoutOption[] options)
        {
            return GuiRecorder.Field(password, maskChar);
        }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GuiRecorder.Toggle(value, text); }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GuiRecorder.Slider(value, leftValue, rightValue);
        }

        /// <summary>
        /// Space and FlexibleSpace do nothing here, whereas Unity inserts empty space into the
        /// current layout group.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        internal static int s_depth; // layout groups begun and not yet ended
        public static void BeginHorizontal(params GUILayoutOption[] options) { s_depth++; }
        public static void EndHorizontal() { s_depth--; }
        public static void BeginArea(Rect screenRect) { s_depth++; }
        public static void EndArea() { s_depth--; }
        /// <summary>
        /// Returns the scroll position unchanged, unlike Unity, which returns the position after
        /// the user has scrolled.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { s_depth++; return scrollPosition; }
        public static void EndScrollView() { s_depth--; }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(); }
    }

    // Layout is not computed here, so the options hold nothing.
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public enum EventType { KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }

    public sealed class Event
    {
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public bool isKey { get { return type == EventType.KeyDown || type == EventType.KeyUp; } }

        /// <summary>
        /// Only Repaint or KeyDown events come from the recorder, whereas Unity also runs OnGUI for
        /// Layout and mouse events.
        /// </summary>
        public static Event current { get { return GuiRecorder.s_event; } }
    }
}
