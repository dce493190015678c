/*
 * Prints coloured log lines to a separate system console window. The static serverConsole field
 * points to the live component and is set in Awake and OnEnable. Every static AddMessage overload
 * ends in either HandleLog or the five-argument overload, which does the printing. HandleLog picks
 * a colour from the instance fields according to the LogType. InitConsole must be called to open
 * the window, and it does so only on Windows; OnDestroy shuts the window down.
 */
using System;
using Valrara.Multiplayer;
using Valrara.Multiplayer.Data;
using UnityEngine;

namespace Valrara.Dev.Console
{
    public class ServerConsole : MonoBehaviour
    {
        /// <summary>
        /// Holds the most recently awakened or enabled instance. The static overloads rely on it,
        /// and several of them return silently while it is null.
        /// </summary>
        public static ServerConsole serverConsole;
        internal ConsoleWindow console = new ConsoleWindow();
        /// <summary>
        /// When true, every printed message is followed by its stack trace. Messages that came
        /// without one show "[NotDefined]".
        /// </summary>
        public bool displayST;
        /// <summary>
        /// When true, a "Send by" line naming the caller tag, such as "[HandleLog]", is printed
        /// before each message.
        /// </summary>
        public bool displaySender;
        /// <summary>
        /// These colours are used only by HandleLog. LogType values other than Log, Warning and
        /// Error all use m_otherColor.
        /// </summary>
        public ConsoleColor m_logColor = ConsoleColor.Gray;
        public ConsoleColor m_warningColor = ConsoleColor.Yellow;
        public ConsoleColor m_errorColor = ConsoleColor.Red;
        public ConsoleColor m_otherColor = ConsoleColor.DarkRed;
        /// <summary>
        /// Raised by OnInputText with the raw text the user entered. Subscribers receive it after
        /// the text has been echoed.
        /// </summary>
        public static System.Action<string> OnInputTextEnter;
        public static void AddMessage(string message, ConsoleColor color, string sender)
        {
            AddMessage(message, LogType.Log, "[NotDefined]", sender, color);
            return;
        }
        public static void AddMessage(string message, LogType type, ConsoleColor color, string sender)
        {
            AddMessage(message, type, "[NotDefined]", sender, color);
            return;
        }
        public static void AddMessage(string message, string stackTrace, ConsoleColor color)
        {
            AddMessage(message, LogType.Log, stackTrace, "[Console-AddMessage]", color);
            return;
        }
        public static void AddMessage(string message, string stackTrace, LogType type, ConsoleColor color)
        {
            AddMessage(message, type, stackTrace, "[Console-AddMessage]", color);
            return;
        }
        public static void AddMessage(string message, string stackTrace, LogType type)
        {
            serverConsole.HandleLog(message, stackTrace, type);
            return;
        }
        public static void AddMessage(string message, ConsoleColor color)
        {
            AddMessage(message, LogType.Log, "[NotDefined]", "[Console-AddMessage]", color);
            return;
        }
        public static void AddMessage(string message, LogType type, ConsoleColor color)
        {
            AddMessage(message, type, "[NotDefined]", "[Console-AddMessage]", color);
            return;
        }
        public static void AddMessage(string message, LogType type)
        {
            if (serverConsole == null) return;
            serverConsole.HandleLog(message, "[NotDefined]", type);
            return;
        }
        /// <summary>
        /// Empty or null messages are dropped, and nothing is printed until an instance exists. A
        /// null stack trace or sender is replaced by the text "null". The foreground colour is set
        /// on the whole process console and is not reset, so it stays in effect for later output.
        /// </summary>
        public static void AddMessage(string message, LogType type, string stackTrace, string sender, ConsoleColor color)
        {
            if (string.IsNullOrEmpty(message)) return;
            if (serverConsole == null) return;
            if (stackTrace == null) stackTrace = "null";
            if (sender == null) sender = "null";
            System.Console.ForegroundColor = color;
            string msg = string.Empty;
            // The label is joined to the message with no space. "hi" logged as a Log prints
            // "[LOG]hi", and a LogType.Exception prints "[Exception]hi".
            if (type == LogType.Log) msg = "[LOG]";
            else if (type == LogType.Warning) msg = "[WARRNING]";
            else if (type == LogType.Error) msg = "[ERROR]";
            else msg = "[" + type + "]";
            msg += message;
            // The sender line comes first, then the message, then the stack trace line. Each extra
            // line is controlled by its own flag.
            if (serverConsole.displaySender) System.Console.WriteLine("Send by " + sender);
            System.Console.WriteLine(msg);
            if (serverConsole.displayST) System.Console.WriteLine("stackTrace: " + stackTrace);
            return;
        }
        void Awake()
        {
            serverConsole = this;
            return;
        }
        /// <summary>
        /// Opens and titles the console window only in the Windows editor or Windows player. On any
        /// other platform it only logs an error. That error still reaches this component's static
        /// printing path, but that path writes to System.Console without a window.
        /// </summary>
        public void InitConsole()
        {
            if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
            {
                console.Initialize();
                console.SetTitle("VALRARA.CONSOLE-" + Application.productName + " @" + Application.companyName);
                DebugPlus.Log("devConsole Initialized {Platform == " + Application.platform + "}");
            }
            else
            {
                DebugPlus.LogError("Failed to initialize devConsole. {Platform == " + Application.platform + "}");
            }
            return;
        }
        /// <summary>
        /// Maps the LogType to the configured colour, then hands off to the five-argument
        /// AddMessage with "[HandleLog]" as the sender.
        /// </summary>
        public void HandleLog(string message, string stackTrace, LogType type)
        {
            ConsoleColor finalCol = ConsoleColor.White;
            if (type == LogType.Log) finalCol = this.m_logColor;
            else if (type == LogType.Warning) finalCol = this.m_warningColor;
            else if (type == LogType.Error) finalCol = this.m_errorColor;
            else finalCol = this.m_otherColor;
            AddMessage(message, type, stackTrace, "[HandleLog]", finalCol);
            return;
        }
        void OnEnable()
        {
            serverConsole = this;
            return;
        }
        /// <summary>
        /// Echoes the entered text in green with a "&gt;&gt; " prefix before notifying subscribers.
        /// The colour stays green until the next message sets its own.
        /// </summary>
        void OnInputText(string text)
        {
            System.Console.ForegroundColor = ConsoleColor.Green;
            System.Console.WriteLine(">> " + text);
            if (OnInputTextEnter != null) OnInputTextEnter(text);
            return;
        }
        void Update()
        {
            return;
        }
        /// <summary>
        /// Closes the console window when this component is destroyed.
        /// </summary>
        void OnDestroy()
        {
            console.Shutdown();
            return;
        }
    }
}
