// Stand-in for GodotSharp 4.4.1's StreamPeer and StreamPeerTcp: the same signatures (only the members the
// project calls), carried by a System.Net.Sockets TCP socket whose connect runs in the background and whose
// state the caller reads with Poll/GetStatus.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Godot;

public partial class StreamPeer : RefCounted
{
    internal StreamPeer() { }

    public Error PutData(byte[] data) => Write(data);

    public int GetAvailableBytes() => Available();

    // A count below zero reads the string's 32-bit little-endian length first.
    public string GetUtf8String(int bytes = -1) =>
        Encoding.UTF8.GetString(Read(bytes >= 0 ? bytes : BitConverter.ToInt32(Read(4))));

    internal virtual Error Write(byte[] data) => Error.Unavailable;
    internal virtual int Available() => 0;
    internal virtual byte[] Read(int count) => [];
}

public partial class StreamPeerTcp : StreamPeer
{
    public enum Status : long
    {
        None = 0,
        Connecting = 1,
        Connected = 2,
        Error = 3
    }

    Socket _socket;
    Task _connecting;
    Status _status;

    public StreamPeerTcp() { }

    public Error ConnectToHost(string host, int port)
    {
        if (_socket != null) return Error.AlreadyInUse;
        // Only an IP literal is accepted: a host name gives InvalidParameter here, where Godot
        // resolves it first.
        if (!IPAddress.TryParse(host, out var ip) || port is <= 0 or > 65535) return Error.InvalidParameter;
        _socket = new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        _connecting = _socket.ConnectAsync(ip, port);
        _status = Status.Connecting;
        return Error.Ok;
    }

    public Error Poll()
    {
        if (_status == Status.Connecting && _connecting.IsCompleted)
        {
            _status = _connecting.IsCompletedSuccessfully ? Status.Connected : Status.Error;
        }
        else if (_status == Status.Connected)
        {
            // Readable with nothing to read: the other side has closed.
            try { if (_socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0) Shut(Status.None); }
            catch (SocketException) { Shut(Status.Error); }
        }
        return Error.Ok;
    }

    public Status GetStatus() => _status;

    public void DisconnectFromHost() => Shut(Status.None);

    public void SetNoDelay(bool enabled)
    {
        if (_status == Status.Connected) _socket.NoDelay = enabled;
    }

    void Shut(Status status)
    {
        _socket?.Dispose();
        _socket = null;
        _status = status;
    }

    internal override Error Write(byte[] data)
    {
        if (_status != Status.Connected) return Error.Unconfigured;
        try { _socket.Send(data); }
        catch (SocketException) { Shut(Status.Error); return Error.Failed; }
        return Error.Ok;
    }

    internal override int Available()
    {
        try { return _status == Status.Connected ? _socket.Available : 0; }
        catch (SocketException) { return 0; }
    }

    internal override byte[] Read(int count)
    {
        var data = new byte[Math.Max(count, 0)];
        int got = 0;
        try
        {
            while (_status == Status.Connected && got < data.Length)
            {
                int n = _socket.Receive(data, got, data.Length - got, SocketFlags.None);
                if (n == 0) { Shut(Status.None); break; }
                got += n;
            }
        }
        catch (SocketException) { Shut(Status.Error); }
        return data[..got];
    }
}
