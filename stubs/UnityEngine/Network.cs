// Stand-in for the Unity engine's legacy networking (Network, NetworkView, RPCs), carried over TCP on this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum NetworkConnectionError
    {
        NoError = 0, ConnectionFailed = 15, AlreadyConnectedToServer = 16, TooManyConnectedPlayers = 18,
        InvalidPassword = 23, AlreadyConnectedToAnotherServer = -1, CreateSocketOrThreadFailure = -2,
        EmptyConnectTarget = -4, InternalDirectConnectFailed = -5
    }
    public enum NetworkDisconnection { LostConnection = 20, Disconnected = 19 }
    public enum NetworkStateSynchronization { Off = 0, ReliableDeltaCompressed = 1, Unreliable = 2 }
    public enum RPCMode { Server = 0, Others = 1, OthersBuffered = 5, All = 2, AllBuffered = 6 }
    public enum ConnectionTesterStatus
    {
        Error = -2, Undetermined = -1, PublicIPIsConnectable = 2, PublicIPPortBlocked = 3, PublicIPNoServerStarted = 4,
        LimitedNATPunchthroughPortRestricted = 5, LimitedNATPunchthroughSymmetric = 6, NATpunchthroughFullCone = 7,
        NATpunchthroughAddressRestrictedCone = 8
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RPCAttribute : Attribute { }

    public struct NetworkPlayer
    {
        internal int m_Index;
        internal string m_Guid, m_Ip;
        internal int m_Port;
        internal NetworkPlayer(int index, string guid, string ip, int port) { m_Index = index; m_Guid = guid ?? ""; m_Ip = ip ?? ""; m_Port = port; }
        public string ipAddress { get { return m_Ip ?? ""; } }
        public int port { get { return m_Port; } }
        public string guid { get { return m_Guid ?? ""; } }
        public override string ToString() { return m_Index.ToString(); }
        public override bool Equals(object other) { return other is NetworkPlayer p && p.m_Index == m_Index; }
        public override int GetHashCode() { return m_Index.GetHashCode(); }
        public static bool operator ==(NetworkPlayer a, NetworkPlayer b) { return a.m_Index == b.m_Index; }
        public static bool operator !=(NetworkPlayer a, NetworkPlayer b) { return a.m_Index != b.m_Index; }
    }

    public struct NetworkMessageInfo
    {
        internal NetworkPlayer m_Sender;
        public NetworkPlayer sender { get { return m_Sender; } }
    }

    public class NetworkView : Behaviour
    {
        public Component observed { get; set; }
        public NetworkStateSynchronization stateSynchronization { get; set; } = NetworkStateSynchronization.ReliableDeltaCompressed;

        /// <summary>
        /// The mode is masked with 3, so OthersBuffered (5) becomes Others (1) and AllBuffered (6)
        /// becomes All (2). The call is sent once and is not kept for players who connect later,
        /// unlike Unity, which buffers calls made with these modes and replays them to each player
        /// that joins afterwards.
        /// </summary>
        public void RPC(string name, RPCMode mode, params object[] args) { Network.SendRpc(this, name, (int)mode & 3, -1, args); }
        public void RPC(string name, NetworkPlayer target, params object[] args) { Network.SendRpc(this, name, -1, target.m_Index, args); }
    }

    public static class Network
    {
        static readonly ConcurrentQueue<Action> s_Queue = new ConcurrentQueue<Action>();
        static readonly List<NetConnection> s_Conns = new List<NetConnection>();
        static NetConnection s_Pending;
        static TcpListener s_Listener;
        static NetworkPlayer s_Self = new NetworkPlayer(-1, "", "", 0);
        static int s_NextIndex, s_ListenPort;
        static double s_NextPing;
        static Task<ConnectionTesterStatus> s_Test;
        static int s_TestPort = -1;
        static readonly Dictionary<(Type, string), MethodInfo[]> s_Rpcs = new Dictionary<(Type, string), MethodInfo[]>();

        static Network() { EngineLoop.NetworkPump = Pump; }

        public static bool isServer { get; private set; }
        public static bool isClient { get; private set; }
        public static NetworkPlayer player { get { return s_Self; } }
        public static int maxConnections { get; set; }
        public static string incomingPassword { get; set; } = "";
        public static NetworkPlayer[] connections { get { return s_Conns.Select(c => c.Player).ToArray(); } }
        internal static int ListenPort { get { return s_ListenPort; } }

        internal static void Post(Action a) { s_Queue.Enqueue(a); }

        /// <summary>Runs once a frame on the main thread: pings, the master server entry, then queued messages one by one.</summary>
        public static void Pump()
        {
            double now = Time.realtimeSinceStartup;
            if (now >= s_NextPing)
            {
                s_NextPing = now + 1;
                foreach (NetConnection c in s_Conns) c.SendPing();
                MasterServer.Refresh();
            }
            // Queued messages, RPCs among them, wait here while a scene load is pending. Unity
            // does not pause on its own during a level load; there the game has to stop the queue
            // itself with Network.isMessageQueueRunning.
            while (!EngineLoop.SceneLoadPending && s_Queue.TryDequeue(out Action a))
            {
                try { a(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        public static NetworkConnectionError InitializeServer(int connections, int listenPort, bool useNat)
        {
            if (isServer || isClient) return NetworkConnectionError.AlreadyConnectedToAnotherServer;
            try
            {
                s_Listener = new TcpListener(IPAddress.Any, listenPort);
                s_Listener.ExclusiveAddressUse = true;
                s_Listener.Start();
            }
            catch (SocketException)
            {
                s_Listener = null;
                return NetworkConnectionError.CreateSocketOrThreadFailure;
            }
            TcpListener listener = s_Listener;
            s_ListenPort = listenPort;
            maxConnections = connections;
            MasterServer.m_UseNat = useNat;
            isServer = true;
            s_NextIndex = 1;
            s_Self = new NetworkPlayer(0, NewGuid(), "127.0.0.1", listenPort);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient tcp = listener.AcceptTcpClient();
                        var c = new NetConnection(tcp);
                        c.Start();
                    }
                }
                catch (Exception) { } // the listener was stopped
            }) { IsBackground = true, Name = "Network listener" }.Start();
            Post(() => EngineLoop.Broadcast("OnServerInitialized"));
            return NetworkConnectionError.NoError;
        }

        public static NetworkConnectionError Connect(string IP, int remotePort) { return Connect(new[] { IP }, remotePort, ""); }
        public static NetworkConnectionError Connect(string IP, int remotePort, string password) { return Connect(new[] { IP }, remotePort, password); }
        public static NetworkConnectionError Connect(HostData hostData) { return Connect(hostData.ip, hostData.port, ""); }
        public static NetworkConnectionError Connect(HostData hostData, string password) { return Connect(hostData.ip, hostData.port, password); }

        static NetworkConnectionError Connect(string[] ips, int port, string password)
        {
            if (isServer || isClient || s_Pending != null) return NetworkConnectionError.AlreadyConnectedToAnotherServer;
            if (ips == null || ips.All(string.IsNullOrEmpty)) return NetworkConnectionError.EmptyConnectTarget;
            var addresses = new List<IPAddress>();
            foreach (string ip in ips.Where(s => !string.IsNullOrEmpty(s)))
            {
                if (IPAddress.TryParse(ip.Trim(), out IPAddress a)) addresses.Add(a);
                else try { addresses.AddRange(Dns.GetHostAddresses(ip.Trim()).Where(x => x.AddressFamily == AddressFamily.InterNetwork)); } catch (SocketException) { }
            }
            if (addresses.Count == 0 || port <= 0 || port > 65535) return NetworkConnectionError.InternalDirectConnectFailed;
            var conn = new NetConnection(null);
            s_Pending = conn;
            new Thread(() =>
            {
                foreach (IPAddress a in addresses)
                {
                    var tcp = new TcpClient();
                    try
                    {
                        if (!tcp.ConnectAsync(a, port).Wait(5000)) { tcp.Close(); continue; }
                        conn.Attach(tcp, a.ToString(), port);
                        conn.Send(w => { w.Write(NetConnection.Hello); w.Write(password ?? ""); });
                        conn.Start();
                        return;
                    }
                    catch (Exception) { tcp.Close(); }
                }
                Post(() =>
                {
                    if (s_Pending != conn) return;
                    s_Pending = null;
                    EngineLoop.Broadcast("OnFailedToConnect", NetworkConnectionError.ConnectionFailed);
                });
            }) { IsBackground = true, Name = "Network connect" }.Start();
            return NetworkConnectionError.NoError;
        }

        public static void Disconnect()
        {
            if (s_Pending != null) { s_Pending.Close(false); s_Pending = null; }
            if (!isServer && !isClient) return;
            foreach (NetConnection c in s_Conns) c.Close(true);
            s_Conns.Clear();
            if (s_Listener != null) { s_Listener.Stop(); s_Listener = null; }
            if (isServer) MasterServer.UnregisterHost();
            isServer = isClient = false;
            s_Self = new NetworkPlayer(-1, "", "", 0);
            Post(() => EngineLoop.Broadcast("OnDisconnectedFromServer", NetworkDisconnection.Disconnected));
        }

        public static void CloseConnection(NetworkPlayer target, bool sendDisconnectionNotification)
        {
            if (isClient) { Disconnect(); return; }
            NetConnection c = Find(target.m_Index);
            if (c == null) return;
            c.Close(sendDisconnectionNotification);
            RemovePlayer(c);
        }

        public static int GetAveragePing(NetworkPlayer player)
        {
            NetConnection c = Find(player.m_Index);
            return c == null ? -1 : c.AveragePing;
        }

        public static bool HavePublicAddress() { return LocalAddresses().Any(a => !IsPrivate(a)); }

        public static ConnectionTesterStatus TestConnection() { return TestConnection(false); }
        public static ConnectionTesterStatus TestConnectionNAT() { return TestConnection(true); }

        /// <summary>Checks whether a loopback connection reaches this peer's listen port (a temporary one when not a server).</summary>
        public static ConnectionTesterStatus TestConnection(bool forceTest)
        {
            // Unity asks a remote connection tester how this machine is seen from outside. Here
            // the result comes only from a loopback connect plus whether any interface has a
            // non-private IPv4 address. For example, a port that a router blocks from outside
            // still gives PublicIPIsConnectable, or NATpunchthroughFullCone when every address is
            // private, as long as the local connect succeeds.
            int port = isServer ? s_ListenPort : 0;
            if (s_Test == null || forceTest || port != s_TestPort)
            {
                bool pub = HavePublicAddress();
                s_TestPort = port;
                s_Test = Task.Run(() => RunTest(port, pub));
                return ConnectionTesterStatus.Undetermined;
            }
            return s_Test.IsCompleted ? s_Test.Result : ConnectionTesterStatus.Undetermined;
        }

        static ConnectionTesterStatus RunTest(int port, bool havePublic)
        {
            TcpListener temp = null;
            try
            {
                if (port == 0)
                {
                    temp = new TcpListener(IPAddress.Any, 0);
                    temp.Start();
                    port = ((IPEndPoint)temp.LocalEndpoint).Port;
                }
                bool ok;
                using (var tcp = new TcpClient())
                {
                    try { ok = tcp.ConnectAsync(IPAddress.Loopback, port).Wait(3000) && tcp.Connected; }
                    catch (AggregateException) { ok = false; }
                }
                if (ok) return havePublic ? ConnectionTesterStatus.PublicIPIsConnectable : ConnectionTesterStatus.NATpunchthroughFullCone;
                return havePublic ? ConnectionTesterStatus.PublicIPPortBlocked : ConnectionTesterStatus.LimitedNATPunchthroughPortRestricted;
            }
            catch (Exception) { return ConnectionTesterStatus.Error; }
            finally { temp?.Stop(); }
        }

        internal static IEnumerable<IPAddress> LocalAddresses()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(u => u.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).ToList();
            }
            catch (NetworkInformationException) { return new IPAddress[0]; }
        }

        static bool IsPrivate(IPAddress a)
        {
            byte[] b = a.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254) || (b[0] == 100 && b[1] >= 64 && b[1] < 128);
        }

        internal static string NewGuid() { return ((ulong)System.Random.Shared.NextInt64(1, long.MaxValue)).ToString(); }

        static NetConnection Find(int index) { return s_Conns.FirstOrDefault(c => c.Player.m_Index == index); }

        static void RemovePlayer(NetConnection c)
        {
            if (!s_Conns.Contains(c)) return;
            // Like the engine, connections still lists the player while OnPlayerDisconnected runs.
            try { EngineLoop.Broadcast("OnPlayerDisconnected", c.Player); }
            finally { s_Conns.Remove(c); }
        }

        // ---- main-thread handling of what a connection received ----

        internal static void Handle(NetConnection c, byte kind, NetReader r)
        {
            if (c.Dead) return;
            switch (kind)
            {
                case NetConnection.Hello: OnHello(c, r.ReadString()); break;
                case NetConnection.Accept:
                    if (s_Pending != c) return;
                    s_Pending = null;
                    s_Self = r.ReadPlayer();
                    c.Player = r.ReadPlayer();
                    c.Player.m_Ip = c.RemoteIp; // the server as this client reaches it
                    isClient = true;
                    s_Conns.Add(c);
                    c.SendPing();
                    EngineLoop.Broadcast("OnConnectedToServer");
                    break;
                case NetConnection.Reject:
                    if (s_Pending == c) s_Pending = null;
                    c.Close(false);
                    EngineLoop.Broadcast("OnFailedToConnect", (NetworkConnectionError)r.ReadInt32());
                    break;
                case NetConnection.Rpc: OnRpc(c, r); break;
                case NetConnection.Bye: Lost(c, true); break;
            }
        }

        internal static void Lost(NetConnection c, bool notified)
        {
            if (c.Dead) return;
            c.Close(false);
            if (s_Pending == c)
            {
                s_Pending = null;
                EngineLoop.Broadcast("OnFailedToConnect", NetworkConnectionError.ConnectionFailed);
            }
            else if (isServer) RemovePlayer(c);
            else if (isClient && s_Conns.Contains(c))
            {
                s_Conns.Clear();
                isClient = false;
                s_Self = new NetworkPlayer(-1, "", "", 0);
                EngineLoop.Broadcast("OnDisconnectedFromServer", notified ? NetworkDisconnection.Disconnected : NetworkDisconnection.LostConnection);
            }
        }

        static void OnHello(NetConnection c, string password)
        {
            NetworkConnectionError error = NetworkConnectionError.NoError;
            if (!isServer) error = NetworkConnectionError.ConnectionFailed;
            else if (!string.IsNullOrEmpty(incomingPassword) && password != incomingPassword) error = NetworkConnectionError.InvalidPassword;
            else if (s_Conns.Count >= maxConnections) error = NetworkConnectionError.TooManyConnectedPlayers;
            if (error != NetworkConnectionError.NoError)
            {
                c.Send(w => { w.Write(NetConnection.Reject); w.Write((int)error); });
                c.Close(false);
                return;
            }
            c.Player = new NetworkPlayer(s_NextIndex++, NewGuid(), c.RemoteIp, c.RemotePort);
            NetworkPlayer server = s_Self, client = c.Player;
            c.Send(w => { w.Write(NetConnection.Accept); NetWriter.WritePlayer(w, client); NetWriter.WritePlayer(w, server); });
            s_Conns.Add(c);
            c.SendPing();
            EngineLoop.Broadcast("OnPlayerConnected", c.Player);
        }

        // ---- RPCs ----

        // mode: 0 Server, 1 Others, 2 All, -1 a single target player (index)
        internal static void SendRpc(NetworkView view, string name, int mode, int target, object[] args)
        {
            args = args ?? new object[0];
            if (!isServer && !isClient)
            {
                Debug.LogError("Can't send RPC function since no connection was started: " + name);
                return;
            }
            // The RPC names its target by the GameObject's name, and Dispatch runs it on the first
            // object found with that name that also has a NetworkView. Unity instead addresses the
            // view by its NetworkViewID, so there several objects with the same name each get
            // their own calls, while here only the first match receives them.
            string viewName = view.gameObject.name;
            bool local = mode == 2 || (isServer && mode == 0) || (mode == -1 && target == s_Self.m_Index);
            if (mode != -1 || target != s_Self.m_Index)
            {
                byte[] payload;
                try { payload = NetWriter.Rpc(viewName, name, s_Self, mode, target, args); }
                catch (ArgumentException e) { Debug.LogError(e.Message); return; }
                if (isClient) { if (s_Conns.Count > 0) s_Conns[0].SendRaw(payload); }
                else if (mode == -1)
                {
                    NetConnection c = Find(target);
                    if (c != null) c.SendRaw(payload);
                    else Debug.LogError("RPC " + name + ": no connection to player " + target);
                }
                else if (mode != 0) foreach (NetConnection c in s_Conns) c.SendRaw(payload);
            }
            if (local) Dispatch(viewName, name, args, new NetworkPlayer(-1, "", "", 0));
        }

        static void OnRpc(NetConnection from, NetReader r)
        {
            string viewName = r.ReadString(), name = r.ReadString();
            NetworkPlayer sender = r.ReadPlayer();
            int mode = r.ReadInt32(), target = r.ReadInt32();
            object[] args = r.ReadArgs();
            if (isServer)
            {
                sender = from.Player;
                bool local = mode == 0 || mode == 1 || mode == 2 || (mode == -1 && target == s_Self.m_Index);
                bool relay = mode == 1 || mode == 2 || (mode == -1 && target != s_Self.m_Index);
                if (relay)
                {
                    byte[] payload = NetWriter.Rpc(viewName, name, sender, mode, target, args);
                    foreach (NetConnection c in s_Conns)
                        if (c != from && (mode != -1 || c.Player.m_Index == target)) c.SendRaw(payload);
                }
                if (local) Dispatch(viewName, name, args, sender);
            }
            else Dispatch(viewName, name, args, sender);
        }

        static void Dispatch(string viewName, string name, object[] args, NetworkPlayer sender)
        {
            NetworkView view = null;
            foreach (GameObject go in EngineLoop.AllObjects)
                if (go != null && go.name == viewName && (view = go.GetComponent<NetworkView>()) != null) break;
            if (view == null)
            {
                Debug.LogError("RPC " + name + ": no object with a NetworkView named " + viewName);
                return;
            }
            var info = new NetworkMessageInfo { m_Sender = sender };
            bool found = false;
            foreach (MonoBehaviour b in view.gameObject.GetComponents<MonoBehaviour>())
            {
                if (b == null) continue;
                foreach (MethodInfo m in RpcMethods(b.GetType(), name))
                {
                    found = true;
                    ParameterInfo[] ps = m.GetParameters();
                    object[] call = args;
                    if (ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(NetworkMessageInfo))
                        call = args.Concat(new object[] { info }).ToArray();
                    try { m.Invoke(b, call); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    catch (ArgumentException e) { Debug.LogError("RPC " + name + " on " + b.GetType().Name + ": wrong arguments (" + e.Message + ")"); }
                    catch (TargetParameterCountException) { Debug.LogError("RPC " + name + " on " + b.GetType().Name + ": wrong number of arguments"); }
                }
            }
            if (!found) Debug.LogError("RPC call failed because the function '" + name + "' does not exist in any script attached to '" + viewName + "'");
        }

        static MethodInfo[] RpcMethods(Type type, string name)
        {
            if (s_Rpcs.TryGetValue((type, name), out MethodInfo[] found)) return found;
            var list = new List<MethodInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                list.AddRange(t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && m.IsDefined(typeof(RPCAttribute), true)));
            return s_Rpcs[(type, name)] = list.ToArray();
        }
    }
}
