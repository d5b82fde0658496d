// Stand-in for GodotSharp 4.4.1's ENetMultiplayerPeer, ENetConnection and ENetPacketPeer: the same signatures
// (only the members the project calls). Not ENet itself: a small protocol of its own over one non-blocking
// UDP socket, polled from the game loop. Connect handshake, peer ids (server 1, clients a random id > 1), a
// reliable-ordered stream (acked, resent) and unreliable datagrams, keepalive pings, graceful disconnect,
// and a timeout. Datagrams without its header (noray's punch packets, say) are ignored. No fragmentation:
// a packet must fit one datagram.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Godot;

public partial class ENetMultiplayerPeer : MultiplayerPeer
{
    // Chosen numbers: a peer unheard for TimeoutSeconds is gone (a client that never got in: connection
    // failed); pings keep an idle link heard; unacked reliable packets go again every ResendSeconds; a
    // graceful disconnect waits up to LingerSeconds for its reliable packets to be acked.
    internal const double TimeoutSeconds = 5, PingSeconds = 0.5, ResendSeconds = 0.2, RetrySeconds = 0.25, LingerSeconds = 2;
    internal const byte Connect = 1, Accept = 2, Refuse = 3, Reliable = 4, Ack = 5, Unreliable = 6, Ping = 7, Bye = 8;

    ENetConnection _host;
    bool _server;
    int _id = 1, _maxClients;
    ConnectionStatus _status;
    readonly Dictionary<IPEndPoint, ENetPacketPeer> _peers = new();

    public ENetMultiplayerPeer() { }

    public ENetConnection Host => _host;

    public Error CreateServer(int port, int maxClients = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0)
    {
        if (_host != null) return Error.AlreadyInUse;
        var host = new ENetConnection();
        if (!host.Open(port)) return Error.CantCreate;
        (_host, _server, _id, _maxClients, _status) = (host, true, 1, maxClients, ConnectionStatus.Connected);
        return Error.Ok;
    }

    public Error CreateClient(string address, int port, int channelCount = 0, int inBandwidth = 0, int outBandwidth = 0, int localPort = 0)
    {
        if (_host != null) return Error.AlreadyInUse;
        var ip = PacketPeerUdp.Resolve(address);
        var host = new ENetConnection();
        if (ip == null || port is <= 0 or > 65535 || !host.Open(localPort)) return Error.CantCreate;
        (_host, _server, _id, _status) = (host, false, 2 + Random.Shared.Next(int.MaxValue - 2), ConnectionStatus.Connecting);
        var server = new ENetPacketPeer(host, new IPEndPoint(ip, port), 1);
        _peers[server.Remote] = server;
        server.Control(Connect, _id);
        return Error.Ok;
    }

    public ENetPacketPeer GetPeer(int id) => _peers.Values.FirstOrDefault(p => p.Id == id && p.Connected);

    internal override ConnectionStatus Status => _status;
    internal override int UniqueId => _id;

    internal override void Service()
    {
        if (_host == null) return;
        double now = ENetPacketPeer.Now;
        for (int n; _host != null && (n = _host.Receive(out var from)) >= 0;) Handle(from, _host.Buffer.AsSpan(0, n), now);
        foreach (var p in _peers.Values.ToArray())
        {
            if (now - p.LastHeard > TimeoutSeconds)
            {
                p.Control(Bye); // in case it is only slow: it then knows it is out
                Drop(p, p.Connected ? NetKind.Disconnected : NetKind.Failed);
            }
            else if (!p.Connected) { if (now - p.LastSent >= RetrySeconds) p.Control(Connect, _id); }
            else if (p.Closing && (p.Unacked.Count == 0 || now > p.CloseBy)) { p.Control(Bye); Drop(p, NetKind.Disconnected); }
            else
            {
                p.Resend(now);
                if (now - p.LastSent >= PingSeconds) p.Control(Ping);
            }
        }
    }

    void Handle(IPEndPoint from, ReadOnlySpan<byte> d, double now)
    {
        if (d.Length < 7 || d[0] != ENetPacketPeer.Magic0 || d[1] != ENetPacketPeer.Magic1) return; // not ours
        byte type = d[2];
        int value = BinaryPrimitives.ReadInt32LittleEndian(d[3..]);
        _peers.TryGetValue(from, out var p);
        if (_server && type == Connect)
        {
            // A new id from a known address is a new session: the old one is over.
            if (p != null && p.Id != value) { Drop(p, NetKind.Disconnected); p = null; }
            if (p == null)
            {
                if (value <= 1 || _peers.Count >= _maxClients || _peers.Values.Any(q => q.Id == value))
                {
                    _host.Send(from, ENetPacketPeer.Frame(Refuse, 0));
                    return;
                }
                p = _peers[from] = new ENetPacketPeer(_host, from, value) { Connected = true };
                Events.Enqueue(new(NetKind.Connected, value));
            }
            p.Control(Accept, value); // again for each retry, in case an Accept was lost
        }
        if (p == null) return;
        p.LastHeard = now;
        switch (type)
        {
            case Accept when !_server && !p.Connected && value == _id:
                p.Connected = true;
                _status = ConnectionStatus.Connected;
                Events.Enqueue(new(NetKind.Connected, 1));
                break;
            case Refuse when !_server && !p.Connected:
                Drop(p, NetKind.Failed);
                break;
            case Reliable when p.Connected && d.Length >= 8:
                uint seq = (uint)value;
                p.Control(Ack, value);
                if (seq >= p.Expect) p.Early.TryAdd(seq, d[8..].ToArray()); // d[7] is the channel
                while (p.Early.Remove(p.Expect, out var data))
                {
                    p.Expect++;
                    Events.Enqueue(new(NetKind.Packet, p.Id, data));
                }
                break;
            case Ack:
                p.Unacked.RemoveAll(u => u.Seq == (uint)value);
                break;
            case Unreliable when p.Connected && d.Length >= 8:
                Events.Enqueue(new(NetKind.Packet, p.Id, d[8..].ToArray()));
                break;
            case Bye:
                Drop(p, p.Connected ? NetKind.Disconnected : NetKind.Failed);
                break;
        }
    }

    void Drop(ENetPacketPeer p, NetKind? kind)
    {
        _peers.Remove(p.Remote);
        if (kind is { } k) Events.Enqueue(new(k, p.Id));
        p.Connected = false;
        if (!_server) _status = ConnectionStatus.Disconnected;
    }

    internal override void Shut()
    {
        foreach (var p in _peers.Values.Where(p => p.Connected)) p.Control(Bye);
        _peers.Clear();
        _host?.Close();
        (_host, _status) = (null, ConnectionStatus.Disconnected);
    }

    internal override void Kick(int peer, bool force)
    {
        if (GetPeer(peer) is not { } p) return;
        if (!force) p.PeerDisconnect();
        else { p.Control(Bye); Drop(p, null); }
    }

    internal override Error SendTo(int id, byte[] data, TransferModeEnum mode, int channel)
    {
        if (_status != ConnectionStatus.Connected) return Error.Unconfigured;
        bool sent = false;
        foreach (var p in _peers.Values)
        {
            // Server: 0 is everyone, -n everyone but n. Client: only the server.
            if (!p.Connected || p.Closing || !(_server ? id == 0 || id == p.Id || id < 0 && -id != p.Id : id is 0 or 1)) continue;
            if (mode == TransferModeEnum.Reliable) p.SendReliable(channel, data);
            else p.SendUnreliable(channel, data);
            sent = true;
        }
        return sent || id <= 0 ? Error.Ok : Error.InvalidParameter;
    }
}

public partial class ENetConnection : RefCounted
{
    Socket _socket;
    internal readonly byte[] Buffer = new byte[65536];

    public ENetConnection() { }

    // Raw bytes from this host's own socket and port, outside the protocol.
    public void SocketSend(string destinationAddress, int destinationPort, byte[] packet)
    {
        if (IPAddress.TryParse(destinationAddress, out var ip)) Send(new IPEndPoint(ip, destinationPort), packet);
    }

    internal bool Open(int port)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false, ReceiveBufferSize = 1 << 20 };
        try { socket.Bind(new IPEndPoint(IPAddress.Any, port)); }
        catch (SocketException) { socket.Dispose(); return false; }
        _socket = socket;
        return true;
    }

    internal void Close()
    {
        _socket?.Dispose();
        _socket = null;
    }

    internal void Send(IPEndPoint to, byte[] datagram)
    {
        try { _socket?.SendTo(datagram, to); }
        catch (SocketException) { } // lost, as UDP may lose any datagram
    }

    // The next datagram's length (its bytes in Buffer), or -1 when none is waiting.
    internal int Receive(out IPEndPoint from)
    {
        from = null;
        for (int tries = 0; _socket != null && tries < 64 && _socket.Poll(0, SelectMode.SelectRead); tries++)
        {
            EndPoint any = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                int n = _socket.ReceiveFrom(Buffer, ref any);
                from = (IPEndPoint)any;
                return n;
            }
            catch (SocketException) { } // an ICMP report of an earlier send; read on
        }
        return -1;
    }
}

public partial class ENetPacketPeer : PacketPeer
{
    // Every datagram: two magic bytes, the type, a 32-bit value (id or sequence), then for data the channel
    // and the payload.
    internal const byte Magic0 = 0xE7, Magic1 = 0x7E;

    internal readonly ENetConnection Host;
    internal readonly IPEndPoint Remote;
    internal readonly int Id;
    internal bool Connected, Closing;
    internal double LastHeard, LastSent, CloseBy;
    internal uint NextSeq, Expect;
    internal readonly List<(uint Seq, byte[] Datagram, double SentAt)> Unacked = [];
    internal readonly Dictionary<uint, byte[]> Early = [];

    internal ENetPacketPeer(ENetConnection host, IPEndPoint remote, int id)
    {
        (Host, Remote, Id) = (host, remote, id);
        LastHeard = Now;
    }

    internal static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    // Graceful: once its reliable packets are acked (or LingerSeconds pass), it is told and dropped, and
    // its multiplayer peer reports it disconnected.
    public void PeerDisconnect(int data = 0)
    {
        if (!Closing) (Closing, CloseBy) = (true, Now + ENetMultiplayerPeer.LingerSeconds);
    }

    public string GetRemoteAddress() => Remote.Address.ToString();

    public int GetRemotePort() => Remote.Port;

    internal static byte[] Frame(byte type, int value, int channel = 0, byte[] payload = null)
    {
        var d = new byte[payload == null ? 7 : 8 + payload.Length];
        (d[0], d[1], d[2]) = (Magic0, Magic1, type);
        BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(3), value);
        if (payload == null) return d;
        d[7] = (byte)channel;
        payload.CopyTo(d, 8);
        return d;
    }

    internal void Control(byte type, int value = 0) => Put(Frame(type, value));

    internal void SendUnreliable(int channel, byte[] data) => Put(Frame(ENetMultiplayerPeer.Unreliable, 0, channel, data));

    internal void SendReliable(int channel, byte[] data)
    {
        var d = Frame(ENetMultiplayerPeer.Reliable, (int)NextSeq, channel, data);
        Unacked.Add((NextSeq++, d, Now));
        Put(d);
    }

    internal void Resend(double now)
    {
        for (int i = 0; i < Unacked.Count; i++)
        {
            if (now - Unacked[i].SentAt < ENetMultiplayerPeer.ResendSeconds) continue;
            Put(Unacked[i].Datagram);
            Unacked[i] = Unacked[i] with { SentAt = now };
        }
    }

    void Put(byte[] datagram)
    {
        Host.Send(Remote, datagram);
        LastSent = Now;
    }
}
