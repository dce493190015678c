// Stand-in for the Unity engine's legacy networking: one TCP connection and the message encoding.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>A peer's TCP connection: length-prefixed frames, a reader thread that queues what arrives for the main thread.</summary>
    internal sealed class NetConnection
    {
        internal const byte Hello = 1, Accept = 2, Reject = 3, Rpc = 4, Bye = 5, PingMsg = 6, PongMsg = 7;

        readonly object m_Lock = new object();
        TcpClient m_Tcp;
        NetworkStream m_Stream;
        volatile bool m_Dead;
        volatile int m_Ping = -1;
        internal NetworkPlayer Player;
        internal string RemoteIp;
        internal int RemotePort;

        internal NetConnection(TcpClient tcp)
        {
            if (tcp == null) return;
            var ep = (IPEndPoint)tcp.Client.RemoteEndPoint;
            Attach(tcp, ep.Address.ToString(), ep.Port);
        }

        internal bool Dead { get { return m_Dead; } }
        internal int AveragePing { get { return m_Ping; } }

        internal void Attach(TcpClient tcp, string ip, int port)
        {
            lock (m_Lock)
            {
                if (m_Dead) { tcp.Close(); throw new IOException("connection cancelled"); }
                m_Tcp = tcp;
                tcp.NoDelay = true;
                m_Stream = tcp.GetStream();
                RemoteIp = ip;
                RemotePort = port;
            }
        }

        internal void Start() { new Thread(ReadLoop) { IsBackground = true, Name = "Network reader" }.Start(); }

        internal void Send(Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) write(w);
            SendRaw(ms.ToArray());
        }

        internal void SendRaw(byte[] payload)
        {
            lock (m_Lock)
            {
                if (m_Dead || m_Stream == null) return;
                try
                {
                    m_Stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
                    m_Stream.Write(payload, 0, payload.Length);
                }
                catch (Exception) { } // the reader notices the broken connection
            }
        }

        internal void SendPing() { long t = Stopwatch.GetTimestamp(); Send(w => { w.Write(PingMsg); w.Write(t); }); }

        /// <summary>Ends the connection: optionally tells the peer, stops sending and closes once the peer has closed too.</summary>
        internal void Close(bool notify)
        {
            TcpClient tcp;
            lock (m_Lock)
            {
                if (m_Dead) return;
                if (notify && m_Stream != null)
                {
                    try { m_Stream.Write(BitConverter.GetBytes(1), 0, 4); m_Stream.WriteByte(Bye); } catch (Exception) { }
                }
                m_Dead = true;
                tcp = m_Tcp;
            }
            if (tcp == null) return;
            try { tcp.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
            Task.Delay(3000).ContinueWith(_ => tcp.Close());
        }

        void ReadLoop()
        {
            bool bye = false;
            try
            {
                var br = new BinaryReader(m_Stream);
                while (!bye)
                {
                    int len = br.ReadInt32();
                    byte[] data = br.ReadBytes(len);
                    if (len < 1 || data.Length < len) break;
                    byte kind = data[0];
                    if (kind == PingMsg) { Send(w => { w.Write(PongMsg); w.Write(data, 1, 8); }); continue; }
                    if (kind == PongMsg)
                    {
                        int rtt = (int)((Stopwatch.GetTimestamp() - BitConverter.ToInt64(data, 1)) * 1000 / Stopwatch.Frequency);
                        m_Ping = m_Ping < 0 ? rtt : (m_Ping * 3 + rtt) / 4;
                        continue;
                    }
                    bye = kind == Bye;
                    var r = new NetReader(data);
                    Network.Post(() => Network.Handle(this, kind, r));
                }
            }
            catch (Exception) { } // closed or broken
            if (!bye) Network.Post(() => Network.Lost(this, false));
            if (m_Dead) m_Tcp.Close();
        }
    }

    /// <summary>Writes RPC frames: a type tag before each argument.</summary>
    internal static class NetWriter
    {
        internal static byte[] Rpc(string view, string name, NetworkPlayer sender, int mode, int target, object[] args)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(NetConnection.Rpc);
                w.Write(view);
                w.Write(name);
                WritePlayer(w, sender);
                w.Write(mode);
                w.Write(target);
                w.Write(args.Length);
                foreach (object a in args) WriteArg(w, a, name);
            }
            return ms.ToArray();
        }

        internal static void WritePlayer(BinaryWriter w, NetworkPlayer p)
        {
            w.Write(p.m_Index);
            w.Write(p.guid);
            w.Write(p.ipAddress);
            w.Write(p.port);
        }

        static void WriteArg(BinaryWriter w, object a, string rpc)
        {
            // Only these eight argument types can be sent, and any other type, null included,
            // throws. Unity's RPCs can also carry a NetworkViewID, which has no tag here.
            switch (a)
            {
                case string s: w.Write((byte)1); w.Write(s); break;
                case int i: w.Write((byte)2); w.Write(i); break;
                case float f: w.Write((byte)3); w.Write(f); break;
                case bool b: w.Write((byte)4); w.Write(b); break;
                case Vector3 v: w.Write((byte)5); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                case Quaternion q: w.Write((byte)6); w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); break;
                case NetworkPlayer p: w.Write((byte)7); WritePlayer(w, p); break;
                case byte[] bytes: w.Write((byte)8); w.Write(bytes.Length); w.Write(bytes); break;
                default: throw new ArgumentException("RPC " + rpc + ": argument type " + (a == null ? "null" : a.GetType().Name) + " can't be sent");
            }
        }
    }

    /// <summary>Reads a received frame (after its kind byte).</summary>
    internal sealed class NetReader
    {
        readonly BinaryReader m_Reader;
        internal NetReader(byte[] data) { m_Reader = new BinaryReader(new MemoryStream(data, 1, data.Length - 1)); }

        internal string ReadString() { return m_Reader.ReadString(); }
        internal int ReadInt32() { return m_Reader.ReadInt32(); }
        internal NetworkPlayer ReadPlayer() { return new NetworkPlayer(m_Reader.ReadInt32(), m_Reader.ReadString(), m_Reader.ReadString(), m_Reader.ReadInt32()); }

        internal object[] ReadArgs()
        {
            var r = m_Reader;
            var args = new object[r.ReadInt32()];
            for (int i = 0; i < args.Length; i++)
            {
                switch (r.ReadByte())
                {
                    case 1: args[i] = r.ReadString(); break;
                    case 2: args[i] = r.ReadInt32(); break;
                    case 3: args[i] = r.ReadSingle(); break;
                    case 4: args[i] = r.ReadBoolean(); break;
                    case 5: args[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); break;
                    case 6: args[i] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); break;
                    case 7: args[i] = ReadPlayer(); break;
                    case 8: args[i] = r.ReadBytes(r.ReadInt32()); break;
                    default: throw new InvalidDataException("unknown RPC argument tag");
                }
            }
            return args;
        }
    }
}
