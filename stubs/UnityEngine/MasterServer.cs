// Stand-in for the Unity engine's master server (a registry folder on this machine), HostData and Ping.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum MasterServerEvent
    {
        RegistrationFailedGameName = 0, RegistrationFailedGameType = 1, RegistrationFailedNoServer = 2,
        RegistrationSucceeded = 3, HostListReceived = 4
    }

    public sealed class HostData
    {
        public bool useNat { get; set; }
        public string gameType { get; set; } = "";
        public string gameName { get; set; } = "";
        public int connectedPlayers { get; set; }
        public int playerLimit { get; set; }
        public string[] ip { get; set; } = new string[0];
        public int port { get; set; }
        public bool passwordProtected { get; set; }
        public string comment { get; set; } = "";
        public string guid { get; set; } = "";
    }

    /// <summary>
    /// Games are registered as JSON files in a folder (VALRARA_MASTER_DIR, default a temp folder); a running
    /// server rewrites its file every second, so files older than a few seconds belong to servers that are gone.
    /// </summary>
    public static class MasterServer
    {
        static readonly TimeSpan s_StaleAfter = TimeSpan.FromSeconds(5);
        static string s_Path, s_GameType, s_GameName, s_Comment;
        static HostData[] s_List = new HostData[0];
        static int s_Request;
        internal static bool m_UseNat;

        static MasterServer() { AppDomain.CurrentDomain.ProcessExit += (s, e) => UnregisterHost(); }

        static string Folder
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("VALRARA_MASTER_DIR");
                return string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "valrara-master") : dir;
            }
        }

        public static void RegisterHost(string gameTypeName, string gameName, string comment)
        {
            MasterServerEvent result = MasterServerEvent.RegistrationSucceeded;
            if (!Network.isServer) result = MasterServerEvent.RegistrationFailedNoServer;
            else if (string.IsNullOrEmpty(gameTypeName)) result = MasterServerEvent.RegistrationFailedGameType;
            else if (string.IsNullOrEmpty(gameName)) result = MasterServerEvent.RegistrationFailedGameName;
            if (result == MasterServerEvent.RegistrationSucceeded)
            {
                s_GameType = gameTypeName;
                s_GameName = gameName;
                s_Comment = comment ?? "";
                // Registration writes a JSON file named after this host's guid into the registry
                // folder, where Unity sends the registration to a remote master server instead;
                // Refresh then keeps the file current and UnregisterHost deletes it.
                s_Path = Path.Combine(Folder, Network.player.guid + ".json");
                if (!Write())
                {
                    s_Path = null;
                    Network.Post(() => EngineLoop.Broadcast("OnFailedToConnectToMasterServer", NetworkConnectionError.ConnectionFailed));
                    return;
                }
            }
            Network.Post(() => EngineLoop.Broadcast("OnMasterServerEvent", result));
        }

        public static void UnregisterHost()
        {
            string path = s_Path;
            s_Path = null;
            if (path != null) try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>Called each second from the network pump: keeps the registered entry current.</summary>
        internal static void Refresh()
        {
            if (s_Path != null && Network.isServer) Write();
        }

        static bool Write()
        {
            var h = new HostData
            {
                gameType = s_GameType, gameName = s_GameName, comment = s_Comment,
                connectedPlayers = Network.connections.Length + 1, playerLimit = Network.maxConnections + 1,
                useNat = m_UseNat, passwordProtected = !string.IsNullOrEmpty(Network.incomingPassword),
                ip = new[] { "127.0.0.1" }.Concat(Network.LocalAddresses().Select(a => a.ToString())).ToArray(),
                port = Network.ListenPort, guid = Network.player.guid
            };
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(s_Path));
                string tmp = s_Path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(h));
                File.Move(tmp, s_Path, true);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogError("Master server registry not writable: " + e.Message);
                return false;
            }
        }

        public static void RequestHostList(string gameTypeName)
        {
            int request = ++s_Request;
            string folder = Folder;
            // Unlike Unity, which asks a remote master server, this reads the registry folder on a
            // worker thread and applies the result through Network.Post. A newer RequestHostList
            // or a ClearHostList raises s_Request first, so the result of an older read is
            // dropped.
            Task.Run(() => Read(folder, gameTypeName)).ContinueWith(t => Network.Post(() =>
            {
                if (request != s_Request) return;
                s_List = t.Result;
                EngineLoop.Broadcast("OnMasterServerEvent", MasterServerEvent.HostListReceived);
            }));
        }

        static HostData[] Read(string folder, string gameType)
        {
            var list = new List<HostData>();
            if (!Directory.Exists(folder)) return list.ToArray();
            foreach (string f in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > s_StaleAfter) continue;
                    HostData h = JsonSerializer.Deserialize<HostData>(File.ReadAllText(f));
                    if (h != null && h.gameType == gameType) list.Add(h);
                }
                catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException) { }
            }
            return list.ToArray();
        }

        public static HostData[] PollHostList() { return s_List; }

        public static void ClearHostList()
        {
            s_Request++;
            s_List = new HostData[0];
        }
    }

    /// <summary>An ICMP round trip to an address, run in the background; done only when a reply came.</summary>
    public sealed class Ping
    {
        volatile bool m_Done;
        volatile int m_Time = -1;

        public Ping(string address)
        {
            ip = address;
            Task.Run(() =>
            {
                try
                {
                    using (var p = new System.Net.NetworkInformation.Ping())
                    {
                        PingReply r = p.Send(address, 2000);
                        if (r.Status == IPStatus.Success) { m_Time = (int)r.RoundtripTime; m_Done = true; }
                    }
                }
                catch (Exception) { } // unreachable or invalid address: never done, as in the engine
            });
        }

        public bool isDone { get { return m_Done; } }
        public int time { get { return m_Time; } }
        public string ip { get; private set; }
    }
}
