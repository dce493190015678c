/*
 * Starts the game host as a separate dotnet process in a folder of its own, feeds it command lines
 * through standard input and gathers standard output and error, as they arrive, into one locked
 * buffer. Run sends a numbered wait command after each batch, and the echo of that command marks
 * where the batch's output ends. WaitFor and GuiWith poll the buffer against a time limit, and
 * Quit or Dispose close input and end the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Valrara.Tests
{
    /// <summary>A game host started as a player would, in a folder of its own, fed typed commands.</summary>
    public sealed class GameHostProcess : IDisposable
    {
        /// <summary>
        /// Shared by every instance, so each Run mark is unique in the test process even when
        /// several hosts run at once.
        /// </summary>
        private static int s_marks;
        private readonly Process m_process;
        private readonly StringBuilder m_output = new StringBuilder();
        public readonly string Folder;

        public GameHostProcess(string masterDir, string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "valrara-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "GameHost.dll") + "\"")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.Environment["VALRARA_MASTER_DIR"] = masterDir;
            m_process = Process.Start(info);
            // Both handlers run on reader threads and append under the same lock that Output reads
            // with; the null Data that ends a stream is skipped.
            m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_output) m_output.AppendLine(e.Data); };
            m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_output) m_output.AppendLine(e.Data); };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
        }

        public string Output { get { lock (m_output) return m_output.ToString(); } }

        public void Send(params string[] commands)
        {
            foreach (string command in commands) m_process.StandardInput.WriteLine(command);
            m_process.StandardInput.Flush();
        }

        /// <summary>Runs the commands and returns what they printed, once the host has carried them out.</summary>
        public string Run(params string[] commands)
        {
            // For the third batch the mark is "> wait 0 #3". The host is sent "wait 0 #3" without
            // the leading "> ", and WaitFor looks for the echoed form. Output from before this
            // call is left out because the result is cut from the starting offset.
            string mark = "> wait 0 #" + Interlocked.Increment(ref s_marks);
            int start = Output.Length;
            Send(commands);
            Send(mark.Substring(2));
            WaitFor(mark);
            string text = Output.Substring(start);
            // If the mark never came, IndexOf gives -1 and Substring throws.
            return text.Substring(0, text.IndexOf(mark, StringComparison.Ordinal));
        }

        /// <summary>Waits until the output holds the text (or the time is out) and says whether it came.</summary>
        public bool WaitFor(string text, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (Output.Contains(text)) return true;
                // A host that has exited adds no more output, so one last look decides instead of
                // waiting out the time.
                if (m_process.HasExited) return Output.Contains(text);
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>Polls the GUI until it shows the text.</summary>
        public string GuiWith(string text, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            string gui = string.Empty;
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                gui = Run("gui");
                if (gui.Contains(text)) break;
                Thread.Sleep(200);
            }
            return gui;
        }

        /// <summary>Accepts the first-start notice and sets the nickname.</summary>
        public void ToMainMenu(string nickname)
        {
            GuiWith("[OK]");
            Run("click OK", "wait 0.1");
            GuiWith("<Nickname");
            Run("type Nickname " + nickname, "wait 0.1");
        }

        public void Quit()
        {
            // Closing input on a broken stream raises IOException, which is ignored; a host still
            // running after 20 seconds is killed together with its process tree.
            try
            {
                m_process.StandardInput.Close();
            }
            catch (IOException)
            {
            }
            if (!m_process.WaitForExit(20000)) m_process.Kill(true);
        }

        public void Dispose()
        {
            Quit();
            m_process.Dispose();
        }

        public static int FreePort()
        {
            // Port 0 makes the system choose a free loopback port; the listener is stopped before
            // returning, so the caller binds the number anew.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
