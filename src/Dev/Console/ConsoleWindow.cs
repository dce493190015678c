/*
 * Opens a Windows console window and sends System.Console output to it, saving the earlier writer
 * so Shutdown can put it back and free the console. Shutdown does nothing until Initialize has
 * run.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Valrara.Dev.Console
{
    /// <summary>
    /// The Windows console window of the dev console; console output goes to it once initialized.
    /// </summary>
    internal class ConsoleWindow
    {
        private TextWriter m_oldOutput = null;

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();
        [DllImport("kernel32.dll")]
        private static extern bool FreeConsole();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetConsoleTitle(string title);

        public void Initialize()
        {
            AllocConsole();
            m_oldOutput = System.Console.Out;
            // CONOUT$ opens the console's own output buffer, and AutoFlush makes each write show
            // at once instead of waiting in the writer's buffer.
            StreamWriter _writer = new StreamWriter(new FileStream("CONOUT$", FileMode.Open, FileAccess.Write));
            _writer.AutoFlush = true;
            System.Console.SetOut(_writer);
            return;
        }
        public void SetTitle(string title)
        {
            SetConsoleTitle(title);
            return;
        }
        public void Shutdown()
        {
            if (m_oldOutput == null)
            {
                return;
            }
            System.Console.SetOut(m_oldOutput);
            // Clearing the saved writer makes a second Shutdown return early.
            m_oldOutput = null;
            FreeConsole();
            return;
        }
    }
}
