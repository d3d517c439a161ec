// Stand-in for the co-op mod's API: session info and external channels. It really carries messages
// between players on this machine, over TCP on a loopback port, one line each: "join ID" from a player,
// "peers ID,ID,..." from the host, "msg CHANNEL BASE64" both ways, sent by the host or by the player
// that connection belongs to. What arrives is handled only in Dispatch, on the game's main loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SULFURTogether.Api
{
    public enum SessionRole { None, Host, Client }

    public enum ExternalTarget { AllPeers, HostOnly, SinglePeer }

    public enum ExternalDelivery { ReliableOrdered }

    public interface IExternalChannelRegistration : IDisposable { }

    public sealed class NetPeer
    {
        public string PeerId { get; }

        public NetPeer(string peerId) { PeerId = peerId; }
    }

    public static class NetExternalChannel
    {
        sealed class Registration : IExternalChannelRegistration
        {
            public string ChannelId;
            public Action<string, byte[]> Handler;

            public void Dispose() => Registrations.Remove(this);
        }

        static readonly List<Registration> Registrations = new List<Registration>();

        public static IExternalChannelRegistration Register(string channelId, Action<string, byte[]> handler)
        {
            var registration = new Registration { ChannelId = channelId, Handler = handler };
            Registrations.Add(registration);
            return registration;
        }

        // TCP already delivers reliably and in order, so every delivery is served the same way.
        public static bool Send(string channelId, byte[] payload, ExternalDelivery delivery, ExternalTarget target, string peerId) =>
            NetSessionInfo.Send("msg " + channelId + " " + Convert.ToBase64String(payload), target, peerId);

        internal static void Deliver(string channelId, string senderPeerId, byte[] payload)
        {
            foreach (var r in Registrations.ToArray())
                if (r.ChannelId == channelId && Registrations.Contains(r)) r.Handler(senderPeerId, payload);
        }
    }

    public static class NetSessionInfo
    {
        const string HostId = "host";

        sealed class Link
        {
            public string PeerId;
            public TcpClient Tcp;
            public StreamWriter Writer;

            public bool Write(string line)
            {
                try { Writer.WriteLine(line); return true; }
                catch (Exception) { return false; }
            }
        }

        static TcpListener _listener;
        static readonly List<Link> Links = new List<Link>(); // host: the joined players; player: the host
        static ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();

        public static SessionRole Role { get; private set; }
        public static bool IsSessionActive => Role != SessionRole.None;
        public static IReadOnlyList<NetPeer> Peers { get; private set; } = Array.Empty<NetPeer>();

        // Hosts a session on this machine's loopback port, as peer "host".
        public static void Host(int port)
        {
            Leave();
            var listener = _listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var inbox = _inbox;
            Role = SessionRole.Host;
            Peers = new[] { new NetPeer(HostId) };
            Background(() => { while (true) { var link = Open(listener.AcceptTcpClient()); Background(() => Read(link, inbox)); } });
        }

        // Joins the session hosted on this machine's loopback port, as peerId.
        public static void Join(int port, string peerId)
        {
            Leave();
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            var link = Open(tcp);
            link.PeerId = HostId;
            link.Write("join " + peerId);
            Links.Add(link);
            var inbox = _inbox;
            Role = SessionRole.Client;
            Background(() => Read(link, inbox));
        }

        public static void Leave()
        {
            _listener?.Stop();
            _listener = null;
            foreach (var link in Links) link.Tcp.Close();
            Links.Clear();
            _inbox = new ConcurrentQueue<Action>(); // what the old session still receives is never handled
            Role = SessionRole.None;
            Peers = Array.Empty<NetPeer>();
        }

        // Called by the game's main loop: handles what arrived since the last call.
        public static void Dispatch()
        {
            var inbox = _inbox;
            while (inbox == _inbox && inbox.TryDequeue(out var handle)) handle();
        }

        internal static bool Send(string line, ExternalTarget target, string peerId)
        {
            if (Role == SessionRole.Host && target == ExternalTarget.AllPeers)
            {
                bool ok = true;
                foreach (var link in Links) ok &= link.Write(line);
                return ok;
            }
            if (Role == SessionRole.Host && target == ExternalTarget.SinglePeer)
            {
                var link = Links.Find(l => l.PeerId == peerId);
                return link != null && link.Write(line);
            }
            return Role == SessionRole.Client && target == ExternalTarget.HostOnly && Links[0].Write(line);
        }

        static Link Open(TcpClient tcp)
        {
            tcp.NoDelay = true;
            return new Link { Tcp = tcp, Writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" } };
        }

        static void Background(Action work) => new Thread(() => { try { work(); } catch (Exception) { } }) { IsBackground = true }.Start();

        static void Read(Link link, ConcurrentQueue<Action> inbox)
        {
            try
            {
                var reader = new StreamReader(link.Tcp.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var f = line.Split(' ');
                    inbox.Enqueue(() => Handle(link, f));
                }
            }
            finally { inbox.Enqueue(() => Lost(link)); }
        }

        static void Handle(Link link, string[] f)
        {
            if (f[0] == "join" && f.Length == 2 && Role == SessionRole.Host && link.PeerId == null)
            {
                link.PeerId = f[1];
                Links.Add(link);
                SendPeers();
            }
            else if (f[0] == "peers" && f.Length == 2 && Role == SessionRole.Client)
                Peers = Array.ConvertAll(f[1].Split(','), id => new NetPeer(id));
            else if (f[0] == "msg" && f.Length == 3 && link.PeerId != null)
                NetExternalChannel.Deliver(f[1], link.PeerId, Convert.FromBase64String(f[2]));
        }

        // A player whose host went away is back to no session; a host tells the others who is left.
        static void Lost(Link link)
        {
            link.Tcp.Close();
            if (Role == SessionRole.Client) Leave();
            else if (Links.Remove(link)) SendPeers();
        }

        static void SendPeers()
        {
            var ids = new List<string> { HostId };
            foreach (var link in Links) ids.Add(link.PeerId);
            Peers = ids.ConvertAll(id => new NetPeer(id));
            foreach (var link in Links) link.Write("peers " + string.Join(",", ids));
        }
    }
}
