/*
 * Appends log lines to text files under "valrara/_logs/", a path relative to the process working
 * directory. Awake records the session start time and may delete the old log folder first.
 * onLogMessageReseived writes each message to one session file named after the start time. When
 * log-plus is enabled, it also writes the message with its stack trace to a separate file per
 * LogType. It then raises onLogWrite. WriteCustomLogFile appends to named files under "custom/",
 * optionally inside a subfolder.
 */
using System;
using System.IO;
using Valrara.Multiplayer.Data;
using UnityEngine;

namespace Valrara
{
    public class LogsCollector : MonoBehaviour
    {
        /// <summary>
        /// Set once when the class loads and again in Awake. Files written before Awake therefore
        /// use the class-load time in their names.
        /// </summary>
        public static DateTime startDateTime = System.DateTime.UtcNow;
        public static string APP_NAME { get; private set; } = "valrara";
        /// <summary>
        /// Raised after each message has been written to disk, with the local time of the write.
        /// </summary>
        public static System.Action<string, string, LogType, DateTime> onLogWrite;
        private void Awake()
        {
            APP_NAME = "valrara";
            startDateTime = System.DateTime.UtcNow;
            string basidir = APP_NAME + "/_logs/";
            // The old logs are deleted when the configuration asks for it or when no configuration
            // is loaded yet. Only a loaded configuration with m_clearLogs set to false keeps them.
            if (ValraraConfiguration.m_used != null && ValraraConfiguration.m_used.m_clearLogs && Directory.Exists(basidir))
            {
                Directory.Delete(basidir, true);
            }
            else if (ValraraConfiguration.m_used == null && Directory.Exists(basidir))
            {
                Directory.Delete(basidir, true);
            }
        }
        public static void onLogMessageReseived(string condition, string stackTrace, LogType type)
        {
            var basedir = APP_NAME + "/_logs/";
            var plusdir = APP_NAME + "/_logs/plus/";
            var exPlusTypeDir = APP_NAME + "/_logs/plus/" + type + "/";
            if (!Directory.Exists(basedir)) Directory.CreateDirectory(basedir);
            if (!Directory.Exists(plusdir)) Directory.CreateDirectory(plusdir);
            if (!Directory.Exists(exPlusTypeDir)) Directory.CreateDirectory(exPlusTypeDir);
            // The file name uses a 12-hour clock with an AM/PM marker. A start at 14:05:09 UTC
            // gives "…_02-05-09-PM.txt". All messages of one session go to this file.
            var fileName = basedir + "log-" + startDateTime.ToString(@"yyyy-MM-dd_hh-mm-ss-tt") + ".txt";
            var plusFileName = exPlusTypeDir + "log-" + type.ToString() + "-" + startDateTime.ToString(@"yyyy-MM-dd_hh-mm-ss-tt") + ".txt";
            // Each line is stamped with local time on a 24-hour clock, while the file name is
            // based on the UTC start time. The condition must not be null, because StartsWith is
            // called on it.
            File.AppendAllText(fileName, "[" + DateTime.Now.ToString(@"d/M/yyyy HH:mm:ss") + "][" + type + "]" + (condition.StartsWith("[") ? "" : ": ") + condition + System.Environment.NewLine);
            // The per-type file is written only when a configuration is loaded and log-plus is on.
            // Its entries carry the stack trace on a second line.
            if (ValraraConfiguration.m_used != null && ValraraConfiguration.m_used.m_logPlus) File.AppendAllText(plusFileName, "[" + DateTime.Now.ToString(@"d/M/yyyy HH:mm:ss") + "][" + type + "]" + (condition.StartsWith("[") ? "" : ": ") + condition + System.Environment.NewLine + "[StackTrace]: " + stackTrace + System.Environment.NewLine);
            if (onLogWrite != null) onLogWrite(condition, stackTrace, type, DateTime.Now);
            return;
        }
        public static string writableStartDateTime
        {
            get
            {
                return startDateTime.ToString(@"yyyy-MM-dd_hh-mm-ss-tt");
            }
        }
        public static string writableCurrentDateTime
        {
            get
            {
                return DateTime.Now.ToString(@"yyyy-MM-dd_hh-mm-ss-tt");
            }
        }
        /// <summary>
        /// Writes to "custom/log-&lt;name&gt;-&lt;start&gt;.txt". Calls with the same name during
        /// one session append to the same file.
        /// </summary>
        public static void WriteCustomLogFile(string name, string prefix, string value)
        {
            var basedir = APP_NAME + "/_logs/";
            var customFolder = basedir + "custom/";
            if (!Directory.Exists(basedir)) Directory.CreateDirectory(basedir);
            if (!Directory.Exists(customFolder)) Directory.CreateDirectory(customFolder);
            var customFileLog = customFolder + "log-" + name + "-" + startDateTime.ToString(@"yyyy-MM-dd_hh-mm-ss-tt") + ".txt";
            File.AppendAllText(customFileLog, "[" + System.DateTime.Now.ToString(@"d/M/yyyy HH:mm:ss") + "][" + prefix + "]" + (value.StartsWith("[") ? "" : ": ") + value + System.Environment.NewLine);
        }
        /// <summary>
        /// Same as the three-argument overload, except that the file goes into
        /// "custom/&lt;patch&gt;/". The patch text is used as a folder name exactly as given.
        /// </summary>
        public static void WriteCustomLogFile(string patch, string name, string prefix, string value)
        {
            var basedir = APP_NAME + "/_logs/";
            var defCustomFolder = basedir + "custom/";
            if (!Directory.Exists(basedir)) Directory.CreateDirectory(basedir);
            if (!Directory.Exists(defCustomFolder)) Directory.CreateDirectory(defCustomFolder);
            var customFolder = basedir + "custom/" + patch + "/";
            if (!Directory.Exists(customFolder)) Directory.CreateDirectory(customFolder);
            var customFileLog = customFolder + "log-" + name + "-" + startDateTime.ToString(@"yyyy-MM-dd_hh-mm-ss-tt") + ".txt";
            File.AppendAllText(customFileLog, "[" + System.DateTime.Now.ToString(@"d/M/yyyy HH:mm:ss") + "][" + prefix + "]" + (value.StartsWith("[") ? "" : ": ") + value + System.Environment.NewLine);
        }
    }
}
