using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading;

namespace Valrara.Tests
{
    /// <summary>Game hosts over loopback in one game: [0] hosts, the others join by direct connect.</summary>
    public sealed class JobsGame : IDisposable
    {
        public readonly GameHostProcess[] Peers;
        private readonly int m_port = GameHostProcess.FreePort();

        public GameHostProcess this[int i] { get { return Peers[i]; } }

        /// <summary>Brings the players into the host's lobby; the host's folder may be given (e.g. with saves in it).</summary>
        public JobsGame(string hostFolder, params string[] nicknames)
        {
            string master = Path.Combine(Path.GetTempPath(), "valrara-master-" + Guid.NewGuid().ToString("N"));
            Peers = nicknames.Select((n, i) => new GameHostProcess(master, i == 0 ? hostFolder : null)).ToArray();
            for (int i = 0; i < Peers.Length; i++)
                Peers[i].ToMainMenu(nicknames[i]);
            Peers[0].Run("click Host", "wait 0.1", "type Port " + m_port, "wait 0.1", "click Host");
            Peers[0].GuiWith("You are host");
            for (int i = 1; i < Peers.Length; i++)
            {
                Peers[i].Run("click Connect", "wait 0.1", "click Direct", "wait 0.1", "type IP 127.0.0.1:" + m_port, "wait 0.1", "click Connect");
                Peers[i].GuiWith(nicknames[0] + "  [Host]");
                Peers[0].GuiWith(nicknames[i] + " connected to server.");
            }
        }

        /// <summary>A started game: every peer in the game scene with a shark for every player.</summary>
        public static JobsGame Start(params string[] nicknames)
        {
            JobsGame game = new JobsGame(null, nicknames);
            game.StartGame();
            return game;
        }

        public void StartGame()
        {
            Peers[0].Run("click Start game");
            WaitForGame();
        }

        public void WaitForGame()
        {
            foreach (GameHostProcess peer in Peers)
            {
                peer.GuiWith("The game started!");
                Poll(() => Objects(peer, "sharkOfPlayer_"), o => Count(o, "sharkOfPlayer_") == Peers.Length);
            }
        }

        public void Dispose()
        {
            foreach (GameHostProcess peer in Peers)
                peer.Dispose();
        }

        /// <summary>The `objects` lines alone (log lines printed meanwhile left out).</summary>
        public static string Objects(GameHostProcess peer, string filter)
        {
            return string.Join("\n", peer.Run("objects " + filter).Split('\n').Where(l => !l.StartsWith("[") && !l.StartsWith("> ")));
        }

        /// <summary>Reads until the text passes the check (or the time is out); returns the last text.</summary>
        public static string Poll(Func<string> read, Func<string, bool> ok, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            string text = read();
            while (!ok(text) && clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(200);
                text = read();
            }
            return text;
        }

        public static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        /// <summary>The first capture of the pattern in the text.</summary>
        public static string Find(string text, string pattern)
        {
            return Regex.Match(text, pattern).Groups[1].Value;
        }

        /// <summary>The position printed by `objects` for the object of that name (NaN if absent).</summary>
        public static Vector3 Position(string objects, string name)
        {
            return Read(objects, name, "");
        }

        /// <summary>The rotation (Euler angles) printed by `objects` for the object of that name (NaN if absent).</summary>
        public static Vector3 Rotation(string objects, string name)
        {
            return Read(objects, name, @"\(\S+, \S+, \S+\) rotation ");
        }

        private static Vector3 Read(string objects, string name, string before)
        {
            Match m = Regex.Match(objects, "^" + Regex.Escape(name) + " " + before + @"\((\S+), (\S+), (\S+)\)", RegexOptions.Multiline);
            if (!m.Success)
                return new Vector3(float.NaN);
            Func<int, float> f = i => float.Parse(m.Groups[i].Value, System.Globalization.CultureInfo.InvariantCulture);
            return new Vector3(f(1), f(2), f(3));
        }

        public static bool Near(string objects, string name, Vector3 at, float within = 0.2f)
        {
            return Vector3.Distance(Position(objects, name), at) <= within;
        }
    }
}
