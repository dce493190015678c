/*
 * Sends every message to three places in order: the Unity log, the server console window and the
 * log files written by LogsCollector. Each method swallows any exception from the Unity call, so
 * the other two still run. When the text does not begin with "[", a ": " separator is added for
 * the console. For example, "hello" becomes "[valrara]: hello", and "[Net] up" becomes
 * "[valrara][Net] up". The text must not be null, because StartsWith is called on it.
 */
using System;
using UnityEngine;

namespace Valrara
{
    public static class DebugPlus
    {
        public static void Log(string text)
        {
            // If the Unity logger throws, the exception is ignored, so the console and the file
            // log still receive the message.
            try
            {
                Debug.Log(text);
            }
            catch (Exception)
            {
            }
            // This console overload returns without printing when no ServerConsole instance has
            // been registered yet. The file log on the next line still runs.
            Dev.Console.ServerConsole.AddMessage("[" + LogsCollector.APP_NAME + "]" + (text.StartsWith("[") ? "" : ": ") + text, LogType.Log);
            // The stack trace passed here is the current call stack, built at this point. It
            // reaches the files only when log-plus output is enabled in the configuration.
            LogsCollector.onLogMessageReseived(text, new System.Diagnostics.StackTrace().ToString(), LogType.Log);
            return;
        }
        public static void LogWarning(string text)
        {
            try
            {
                Debug.LogWarning(text);
            }
            catch (Exception)
            {
            }
            Dev.Console.ServerConsole.AddMessage("[" + LogsCollector.APP_NAME + "]" + (text.StartsWith("[") ? "" : ": ") + text, LogType.Warning);
            LogsCollector.onLogMessageReseived(text, new System.Diagnostics.StackTrace().ToString(), LogType.Warning);
            return;
        }
        public static void LogError(string text)
        {
            try
            {
                Debug.LogError(text);
            }
            catch (Exception)
            {
            }
            Dev.Console.ServerConsole.AddMessage("[" + LogsCollector.APP_NAME + "]" + (text.StartsWith("[") ? "" : ": ") + text, LogType.Error);
            LogsCollector.onLogMessageReseived(text, new System.Diagnostics.StackTrace().ToString(), LogType.Error);
            return;
        }
        public static void LogException(Exception ex)
        {
            try
            {
                Debug.LogException(ex);
            }
            catch (Exception)
            {
            }
            // The message and the exception's own stack trace are joined into one text. The
            // console and the main log file therefore show where the exception was thrown, not
            // only where it was logged.
            var exString = ex.Message + System.Environment.NewLine + ex.StackTrace;
            Dev.Console.ServerConsole.AddMessage("[" + LogsCollector.APP_NAME + "]" + (exString.StartsWith("[") ? "" : ": ") + exString, LogType.Exception);
            LogsCollector.onLogMessageReseived(exString, new System.Diagnostics.StackTrace().ToString(), LogType.Exception);
            return;
        }
    }
}
