// Stands in for XNA 4.0's Microsoft.Xna.Framework.Net API, which MonoGame does not have.
// System link between programs on this machine over TCP on 127.0.0.1: a host listens on the first free
// port of XNA_SYSTEMLINK_PORT (default 31000) to that port + 7, Find asks each of those ports, and every
// client keeps one connection to its host, which passes data on. Incoming data and gamer events reach
// the program only in NetworkSession.Update, on the thread that calls it.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType { SystemLink, PlayerMatch }

    /// <summary>
    /// TCP delivers every packet reliably and in order, whatever the options.
    /// </summary>
    public enum SendDataOptions { Reliable = 1, InOrder = 2 }

    /// <summary>
    /// Sending the writer's data clears it.
    /// </summary>
    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream()) { }

        public void Write(Vector3 value)
        {
            Write(value.X);
            Write(value.Y);
            Write(value.Z);
        }

        internal byte[] TakeData()
        {
            MemoryStream stream = (MemoryStream)BaseStream;
            byte[] data = stream.ToArray();
            stream.SetLength(0);
            return data;
        }
    }

    /// <summary>
    /// Holds one received packet at a time; reading past its end throws EndOfStreamException.
    /// </summary>
    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream()) { }

        public Vector3 ReadVector3()
        {
            return new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        }

        internal void Load(byte[] data)
        {
            MemoryStream stream = (MemoryStream)BaseStream;
            stream.SetLength(0);
            stream.Write(data, 0, data.Length);
            stream.Position = 0;
        }
    }

    /// <summary>
    /// Eight optional integers, written by the host and seen by every peer and by Find.
    /// </summary>
    public sealed class NetworkSessionProperties
    {
        readonly int?[] values = new int?[8];

        public int? this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }

        internal void Write(BinaryWriter writer)
        {
            foreach (int? value in values)
            {
                writer.Write(value.HasValue);
                if (value.HasValue)
                    writer.Write(value.Value);
            }
        }

        internal void Read(BinaryReader reader)
        {
            for (int i = 0; i < values.Length; i++)
                values[i] = reader.ReadBoolean() ? reader.ReadInt32() : (int?)null;
        }

        internal bool SameAs(NetworkSessionProperties other) { return values.SequenceEqual(other.values); }
        internal void CopyFrom(NetworkSessionProperties other) { other.values.CopyTo(values, 0); }
    }

    public sealed class AvailableNetworkSession
    {
        internal int Port;
        public string HostGamertag { get; internal set; }
        public int CurrentGamerCount { get; internal set; }
        public int OpenPublicGamerSlots { get; internal set; }
        public NetworkSessionProperties SessionProperties { get; } = new NetworkSessionProperties();
    }

    public sealed class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
    {
        public AvailableNetworkSessionCollection(IList<AvailableNetworkSession> sessions) : base(sessions) { }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        public GamerJoinedEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        public GamerLeftEventArgs(NetworkGamer gamer) { Gamer = gamer; }
        public NetworkGamer Gamer { get; private set; }
    }

    public class NetworkSessionEndedEventArgs : EventArgs { }

    /// <summary>
    /// One instance per gamer and session; Id is the same on every machine.
    /// </summary>
    public class NetworkGamer : Gamer
    {
        internal readonly NetworkSession Session;

        internal NetworkGamer(NetworkSession session, byte id, string gamertag) : base(gamertag)
        {
            Session = session;
            Id = id;
        }

        public byte Id { get; private set; }
        public bool IsHost { get { return Id == NetworkSession.HostId; } }
        public bool IsLocal { get { return this is LocalNetworkGamer; } }
        /// <summary>
        /// There is no voice chat.
        /// </summary>
        public bool IsTalking { get { return false; } }
        public TimeSpan RoundtripTime { get { return IsLocal ? TimeSpan.Zero : Session.RoundtripTime(Id); } }
    }

    public sealed class LocalNetworkGamer : NetworkGamer
    {
        readonly Queue<KeyValuePair<NetworkGamer, byte[]>> inbox = new Queue<KeyValuePair<NetworkGamer, byte[]>>();

        internal LocalNetworkGamer(NetworkSession session, byte id, string gamertag) : base(session, id, gamertag) { }

        public bool IsDataAvailable { get { return inbox.Count > 0; } }

        /// <summary>
        /// To every gamer in the session, this one included.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            Session.SendData(data.TakeData(), null);
        }

        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            Session.SendData(data.TakeData(), recipient);
        }

        /// <summary>
        /// Replaces the reader's contents with the next packet; throws when none is available.
        /// </summary>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            KeyValuePair<NetworkGamer, byte[]> packet = inbox.Dequeue();
            sender = packet.Key;
            data.Load(packet.Value);
            return packet.Value.Length;
        }

        /// <summary>
        /// There is no voice chat.
        /// </summary>
        public void EnableSendVoice(NetworkGamer remoteGamer, bool enable) { }

        internal void Deliver(NetworkGamer sender, byte[] data)
        {
            inbox.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(sender, data));
        }
    }

    /// <summary>
    /// A system-link session with one local gamer. The host has gamer Id 0; when it leaves, the
    /// session ends for everyone (no host migration). Joining in progress is allowed.
    /// </summary>
    public sealed class NetworkSession : IDisposable
    {
        internal const byte HostId = 0;
        const byte Everyone = 255;
        const int PortCount = 8;
        // Frame kinds. A frame is an int32 length, the kind byte, then its fields.
        const byte Query = 0, Info = 1, JoinRequest = 2, Welcome = 3, Refused = 4, Joined = 5, Left = 6, Data = 7, Props = 8, Ping = 9, Pong = 10, Ended = 11;

        static int BasePort
        {
            get
            {
                int port;
                return int.TryParse(Environment.GetEnvironmentVariable("XNA_SYSTEMLINK_PORT"), out port) ? port : 31000;
            }
        }

        readonly LocalNetworkGamer local;
        readonly List<NetworkGamer> allGamers = new List<NetworkGamer>();
        readonly TcpListener listener;
        readonly int maxGamers;
        // Host: one link per client. Client: the link to the host. Locked while sending to them.
        readonly List<Link> links = new List<Link>();
        // Host: the properties as last sent to the clients.
        readonly NetworkSessionProperties sentProperties = new NetworkSessionProperties();
        // Frames waiting for Update, with their arrival time.
        readonly ConcurrentQueue<KeyValuePair<long, byte[]>> incoming = new ConcurrentQueue<KeyValuePair<long, byte[]>>();
        byte lastId;
        long bytesSent, bytesReceived, countingSince = Stopwatch.GetTimestamp();

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        NetworkSession(byte localId, int maxGamers, TcpListener listener)
        {
            local = new LocalNetworkGamer(this, localId, SignedInGamer.Local.Gamertag);
            allGamers.Add(local);
            AllGamers = new GamerCollection<NetworkGamer>(allGamers);
            LocalGamers = new GamerCollection<LocalNetworkGamer>(new[] { local });
            this.maxGamers = maxGamers;
            this.listener = listener;
        }

        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        public NetworkSessionProperties SessionProperties { get; } = new NetworkSessionProperties();
        public bool IsHost { get { return local.IsHost; } }
        public bool IsDisposed { get; private set; }
        public int BytesPerSecondSent { get; private set; }
        public int BytesPerSecondReceived { get; private set; }
        /// <summary>
        /// Delays everything this machine receives.
        /// </summary>
        public TimeSpan SimulatedLatency { get; set; }

        /// <summary>
        /// Hosts a session for the signed-in gamer.
        /// </summary>
        public static NetworkSession Create(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers)
        {
            CheckType(sessionType);
            for (int port = BasePort; port < BasePort + PortCount; port++)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                try
                {
                    listener.Start();
                }
                catch (SocketException)
                {
                    continue; // another host has this port
                }
                NetworkSession session = new NetworkSession(HostId, maxGamers, listener);
                session.Enqueue(JoinedFrame(HostId, session.local.Gamertag));
                StartThread(session.AcceptLoop);
                return session;
            }
            throw new InvalidOperationException("No free system-link port from " + BasePort);
        }

        /// <summary>
        /// The sessions hosted on this machine (the game searches with no properties).
        /// </summary>
        public static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties)
        {
            CheckType(sessionType);
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            for (int port = BasePort; port < BasePort + PortCount; port++)
                try
                {
                    using (Link link = Link.Connect(port))
                    {
                        link.Send(Frame(Query));
                        BinaryReader info = Fields(link.Receive());
                        AvailableNetworkSession available = new AvailableNetworkSession
                        {
                            Port = port,
                            HostGamertag = info.ReadString(),
                            CurrentGamerCount = info.ReadInt32(),
                            OpenPublicGamerSlots = info.ReadInt32(),
                        };
                        available.SessionProperties.Read(info);
                        found.Add(available);
                    }
                }
                catch (Exception e) when (e is SocketException || e is IOException)
                {
                    // no host on this port
                }
            return new AvailableNetworkSessionCollection(found);
        }

        /// <summary>
        /// Throws when the host is gone or the session is full.
        /// </summary>
        public static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            Link link = Link.Connect(availableSession.Port);
            link.Send(Frame(JoinRequest, w => w.Write(SignedInGamer.Local.Gamertag)));
            byte[] welcome = link.Receive();
            if (welcome[4] != Welcome)
            {
                link.Dispose();
                throw new InvalidOperationException("The session is full");
            }
            link.Tcp.ReceiveTimeout = 0;
            NetworkSession session = new NetworkSession(welcome[5], 0, null);
            session.links.Add(link);
            StartThread(() => session.ReadLoop(link));
            return session;
        }

        static void CheckType(NetworkSessionType sessionType)
        {
            if (sessionType != NetworkSessionType.SystemLink)
                throw new InvalidOperationException("Only system link: the signed-in gamer has no online privileges");
        }

        /// <summary>
        /// Sends the host's changed properties, then delivers what has arrived: joined and left
        /// gamers, data, properties, and the end of the session (which disposes it).
        /// </summary>
        public void Update()
        {
            TimeSpan counted = Stopwatch.GetElapsedTime(countingSince);
            if (counted.TotalSeconds >= 1)
            {
                countingSince = Stopwatch.GetTimestamp();
                BytesPerSecondSent = (int)(Interlocked.Exchange(ref bytesSent, 0) / counted.TotalSeconds);
                BytesPerSecondReceived = (int)(Interlocked.Exchange(ref bytesReceived, 0) / counted.TotalSeconds);
                byte[] ping = Frame(Ping, w => w.Write(Stopwatch.GetTimestamp()));
                lock (links)
                    foreach (Link link in links)
                        Send(link, ping);
            }

            if (IsHost && !sentProperties.SameAs(SessionProperties))
                lock (links)
                {
                    sentProperties.CopyFrom(SessionProperties);
                    byte[] frame = Frame(Props, sentProperties.Write);
                    foreach (Link link in links)
                        Send(link, frame);
                }

            KeyValuePair<long, byte[]> item;
            while (!IsDisposed && incoming.TryPeek(out item) && Stopwatch.GetElapsedTime(item.Key) >= SimulatedLatency && incoming.TryDequeue(out item))
            {
                byte[] frame = item.Value;
                NetworkGamer gamer = frame.Length > 5 ? allGamers.Find(g => g.Id == frame[5]) : null;
                switch (frame[4])
                {
                    case Joined:
                        if (gamer == null)
                            allGamers.Add(gamer = new NetworkGamer(this, frame[5], Fields(frame, 6).ReadString()));
                        if (GamerJoined != null)
                            GamerJoined(this, new GamerJoinedEventArgs(gamer));
                        break;
                    case Left:
                        allGamers.Remove(gamer);
                        gamer.IsDisposed = true;
                        if (GamerLeft != null)
                            GamerLeft(this, new GamerLeftEventArgs(gamer));
                        break;
                    case Data:
                        if (gamer != null)
                            local.Deliver(gamer, frame.AsSpan(7).ToArray());
                        break;
                    case Props:
                        SessionProperties.Read(Fields(frame));
                        break;
                    case Ended:
                        if (SessionEnded != null)
                            SessionEnded(this, new NetworkSessionEndedEventArgs());
                        Dispose();
                        break;
                }
            }
        }

        /// <summary>
        /// Leaves the session; a host ends it for everyone.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            if (listener != null)
                listener.Stop();
            lock (links)
                foreach (Link link in links)
                    link.Dispose();
            foreach (NetworkGamer gamer in allGamers)
                gamer.IsDisposed = true;
        }

        internal void SendData(byte[] data, NetworkGamer recipient)
        {
            byte[] frame = Frame(Data, w =>
            {
                w.Write(local.Id);
                w.Write(recipient == null ? Everyone : recipient.Id);
                w.Write(data);
            });
            if (recipient != null && recipient.IsLocal)
                Enqueue(frame);
            else if (!IsHost)
            {
                if (recipient == null)
                    Enqueue(frame);
                Send(links[0], frame);
            }
            else
                lock (links)
                    if (recipient == null)
                        Deliver(null, frame);
                    else
                        SendTo(recipient.Id, frame);
        }

        /// <summary>
        /// On a client all traffic goes through the host, so every remote gamer has the host's
        /// round trip.
        /// </summary>
        internal TimeSpan RoundtripTime(byte id)
        {
            lock (links)
                foreach (Link link in links)
                    if (link.Id == id || !IsHost)
                        return link.Rtt;
            return TimeSpan.Zero;
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Link link = new Link(listener.AcceptTcpClient());
                    StartThread(() => Serve(link));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // stopped by Dispose
            }
        }

        /// <summary>
        /// Host side of one connection: answers a Find query, or admits a joining gamer and then
        /// reads its traffic.
        /// </summary>
        void Serve(Link link)
        {
            byte[] request;
            try
            {
                request = link.Receive();
            }
            catch (IOException)
            {
                link.Dispose();
                return;
            }
            lock (links)
            {
                if (request[4] == Query || IsDisposed || links.Count + 1 >= maxGamers)
                {
                    Send(link, request[4] == Query ? Frame(Info, w =>
                    {
                        w.Write(local.Gamertag);
                        w.Write(links.Count + 1);
                        w.Write(maxGamers - links.Count - 1);
                        sentProperties.Write(w);
                    }) : Frame(Refused));
                    link.Dispose();
                    return;
                }

                // Ids are not reused soon, so a gamer who leaves is never confused with one who joins.
                do
                    lastId = (byte)(lastId % 254 + 1);
                while (links.Exists(l => l.Id == lastId));
                link.Id = lastId;
                link.Tag = Fields(request).ReadString();
                Send(link, Frame(Welcome, w => w.Write(link.Id)));
                Send(link, Frame(Props, sentProperties.Write));
                Send(link, JoinedFrame(HostId, local.Gamertag));
                foreach (Link other in links)
                    Send(link, JoinedFrame(other.Id, other.Tag));
                links.Add(link);
                Deliver(null, JoinedFrame(link.Id, link.Tag));
            }
            ReadLoop(link);
        }

        /// <summary>
        /// Reads one connection until it closes. The host passes a client's data on to its
        /// recipients; a client queues what the host sends.
        /// </summary>
        void ReadLoop(Link link)
        {
            try
            {
                while (true)
                {
                    byte[] frame = link.Receive();
                    Interlocked.Add(ref bytesReceived, frame.Length);
                    switch (frame[4])
                    {
                        case Ping:
                            frame[4] = Pong;
                            Send(link, frame);
                            break;
                        case Pong:
                            link.Rtt = Stopwatch.GetElapsedTime(BitConverter.ToInt64(frame, 5));
                            break;
                        case Data when IsHost:
                            lock (links)
                                if (frame[6] == Everyone)
                                    Deliver(link, frame);
                                else if (frame[6] == HostId)
                                    Enqueue(frame);
                                else
                                    SendTo(frame[6], frame);
                            break;
                        default:
                            Enqueue(frame);
                            break;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                link.Dispose();
                if (!IsHost)
                    Enqueue(Frame(Ended));
                else
                    lock (links)
                        if (links.Remove(link))
                            Deliver(null, Frame(Left, w => w.Write(link.Id)));
            }
        }

        /// <summary>
        /// Host: sends a frame to every client but the one it came from, and queues it here.
        /// The caller holds the links lock.
        /// </summary>
        void Deliver(Link from, byte[] frame)
        {
            foreach (Link link in links)
                if (link != from)
                    Send(link, frame);
            Enqueue(frame);
        }

        /// <summary>
        /// Host: sends a frame to one client. The caller holds the links lock.
        /// </summary>
        void SendTo(byte id, byte[] frame)
        {
            foreach (Link link in links)
                if (link.Id == id)
                    Send(link, frame);
        }

        void Send(Link link, byte[] frame)
        {
            Interlocked.Add(ref bytesSent, frame.Length);
            link.Send(frame);
        }

        void Enqueue(byte[] frame)
        {
            incoming.Enqueue(new KeyValuePair<long, byte[]>(Stopwatch.GetTimestamp(), frame));
        }

        static byte[] JoinedFrame(byte id, string gamertag)
        {
            return Frame(Joined, w =>
            {
                w.Write(id);
                w.Write(gamertag);
            });
        }

        static byte[] Frame(byte kind, Action<BinaryWriter> writeFields = null)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(0);
            writer.Write(kind);
            if (writeFields != null)
                writeFields(writer);
            byte[] frame = stream.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
            return frame;
        }

        static BinaryReader Fields(byte[] frame, int offset = 5)
        {
            return new BinaryReader(new MemoryStream(frame, offset, frame.Length - offset));
        }

        static void StartThread(ThreadStart body)
        {
            new Thread(body) { IsBackground = true, Name = "System link" }.Start();
        }

        sealed class Link : IDisposable
        {
            internal readonly TcpClient Tcp;
            readonly NetworkStream stream;
            internal byte Id;
            internal string Tag;
            internal TimeSpan Rtt;

            internal Link(TcpClient tcp)
            {
                Tcp = tcp;
                tcp.NoDelay = true;
                stream = tcp.GetStream();
            }

            /// <summary>
            /// Waits at most 2 s for each answer until the caller lifts the timeout.
            /// </summary>
            internal static Link Connect(int port)
            {
                TcpClient tcp = new TcpClient();
                tcp.Connect(IPAddress.Loopback, port);
                tcp.ReceiveTimeout = 2000;
                return new Link(tcp);
            }

            internal void Send(byte[] frame)
            {
                try
                {
                    lock (this)
                        stream.Write(frame, 0, frame.Length);
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // a broken link is handled by the thread that reads it
                }
            }

            internal byte[] Receive()
            {
                byte[] header = new byte[4];
                stream.ReadExactly(header, 0, 4);
                byte[] frame = new byte[4 + BinaryPrimitives.ReadInt32LittleEndian(header)];
                header.CopyTo(frame, 0);
                stream.ReadExactly(frame, 4, frame.Length - 4);
                return frame;
            }

            public void Dispose()
            {
                Tcp.Close();
            }
        }
    }
}
