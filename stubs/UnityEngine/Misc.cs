// Stand-in for the Unity engine's Input, Screen, Cursor, Application, Debug and JsonUtility.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    // Keys, buttons and axes are set by the game host between frames.
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<string> s_buttonsDown = new HashSet<string>();
        private static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        static Input()
        {
            EngineLoop.EndOfFrame += () => { s_down.Clear(); s_buttonsDown.Clear(); };
        }

        public static bool GetKey(KeyCode key) { return s_held.Contains(key) || s_down.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        public static bool GetButtonDown(string buttonName) { return s_buttonsDown.Contains(buttonName); }

        public static float GetAxis(string axisName)
        {
            float v;
            return s_axes.TryGetValue(axisName, out v) ? v : 0f;
        }

        // Host: hold or release a key; a key going down is also "down" in the next frame.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && s_held.Add(key))
                s_down.Add(key);
            else if (!down)
                s_held.Remove(key);
        }

        // Host: press a key for the next frame; OnGUI sees it as a KeyDown event too.
        public static void PressKey(KeyCode key)
        {
            s_down.Add(key);
            GuiRecorder.KeyEvent(key);
        }

        // Host: press a virtual button (e.g. "UseButton") for the next frame.
        public static void PressButton(string buttonName) { s_buttonsDown.Add(buttonName); }

        public static void SetAxis(string axisName, float value) { s_axes[axisName] = value; }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static string productName { get { return "Raft"; } }
        public static string companyName { get { return "Redbeet Interactive"; } }

        // The game host's own folder, where the mod's shipped files are installed.
        public static string dataPath
        {
            get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); }
        }

        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    return RuntimePlatform.WindowsPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static void Quit() { EngineLoop.RequestQuit(); }

        public static void OpenURL(string url) { Console.Out.WriteLine("OpenURL: " + url); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine("[Log] " + message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("[Warning] " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("[Error] " + message); }
        public static void LogException(Exception exception) { Console.Error.WriteLine("[Exception] " + exception); }
    }

    // Like the engine: public instance fields only (no properties), nested objects by their fields.
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };

        private static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object)
                return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                MemberInfo member = info.Properties[i].AttributeProvider as MemberInfo;
                if (!(member is FieldInfo) || member.IsDefined(typeof(NonSerializedAttribute), false))
                    info.Properties.RemoveAt(i);
            }
        }

        public static string ToJson(object obj) { return obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), s_options); }

        public static T FromJson<T>(string json)
        {
            return string.IsNullOrEmpty(json) ? default(T) : JsonSerializer.Deserialize<T>(json, s_options);
        }
    }
}
