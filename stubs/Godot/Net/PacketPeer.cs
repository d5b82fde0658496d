// Stand-in for GodotSharp 4.4.1's PacketPeer and PacketPeerUdp: the same signatures (only the members the
// project calls), carried by a plain non-blocking System.Net.Sockets UDP socket (IPv4), polled by the caller.
using System.Net;
using System.Net.Sockets;

namespace Godot;

public partial class PacketPeer : RefCounted
{
    internal PacketPeer() { }

    public byte[] GetPacket() => ReadPacket();

    public Error PutPacket(byte[] buffer) => WritePacket(buffer);

    public int GetAvailablePacketCount() => CountPackets();

    internal virtual byte[] ReadPacket() => [];
    internal virtual Error WritePacket(byte[] buffer) => Error.Unavailable;
    internal virtual int CountPackets() => 0;
}

public partial class PacketPeerUdp : PacketPeer
{
    Socket _socket;
    IPEndPoint _dest, _from;
    bool _broadcast;
    readonly Queue<(byte[] Data, IPEndPoint From)> _inbox = new();
    readonly byte[] _buffer = new byte[65536];

    public PacketPeerUdp() { }

    public Error Bind(int port, string bindAddress = "*", int recvBufSize = 65536)
    {
        if (_socket != null) return Error.AlreadyInUse;
        var address = IPAddress.Any;
        if (bindAddress != "*" && !IPAddress.TryParse(bindAddress, out address)) return Error.InvalidParameter;
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false, EnableBroadcast = _broadcast };
        try
        {
            socket.ReceiveBufferSize = recvBufSize;
            socket.Bind(new IPEndPoint(address, port));
        }
        catch (SocketException)
        {
            socket.Dispose();
            return Error.Unavailable;
        }
        _socket = socket;
        return Error.Ok;
    }

    public void Close()
    {
        _socket?.Dispose();
        _socket = null;
        _inbox.Clear();
    }

    public string GetPacketIP() => _from?.Address.ToString() ?? "";

    public int GetPacketPort() => _from?.Port ?? 0;

    public int GetLocalPort() => (_socket?.LocalEndPoint as IPEndPoint)?.Port ?? 0;

    public Error SetDestAddress(string host, int port)
    {
        var ip = Resolve(host);
        if (ip == null) return Error.CantResolve;
        _dest = new IPEndPoint(ip, port);
        return Error.Ok;
    }

    public void SetBroadcastEnabled(bool enabled)
    {
        _broadcast = enabled;
        if (_socket != null) _socket.EnableBroadcast = enabled;
    }

    // An IPv4 literal as it is, else the name's first IPv4 address; null when there is none.
    internal static IPAddress Resolve(string host)
    {
        if (IPAddress.TryParse(host, out var ip)) return ip.AddressFamily == AddressFamily.InterNetwork ? ip : null;
        try { return Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork); }
        catch (Exception e) when (e is SocketException or ArgumentException) { return null; }
    }

    internal override Error WritePacket(byte[] buffer)
    {
        if (_dest == null) return Error.Unconfigured;
        // As in Godot, sending from an unbound peer binds it to a free port first, so replies can come back.
        if (_socket == null && Bind(0) != Error.Ok) return Error.Unavailable;
        try { _socket.SendTo(buffer, _dest); }
        catch (SocketException) { return Error.Failed; }
        return Error.Ok;
    }

    internal override int CountPackets()
    {
        for (int tries = 0; _socket != null && tries < 1024 && _socket.Poll(0, SelectMode.SelectRead); tries++)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                int n = _socket.ReceiveFrom(_buffer, ref from);
                _inbox.Enqueue((_buffer[..n], (IPEndPoint)from));
            }
            catch (SocketException) { } // an ICMP report of an earlier send; read on
        }
        return _inbox.Count;
    }

    internal override byte[] ReadPacket()
    {
        if (_inbox.Count == 0 && CountPackets() == 0) return [];
        var (data, from) = _inbox.Dequeue();
        _from = from;
        return data;
    }
}
