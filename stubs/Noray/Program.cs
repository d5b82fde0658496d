// Stand-in for the join server "noray": a small working replacement written from the game's own
// callers (Net/Noray.cs, Net/NorayJoin.cs, and the Rules' NorayLine parser), not from noray itself.
//
// TCP, one command a line ("\n"):
//   register-host        -> set-oid <OID>   (the six-character game code players type)
//                           set-pid <PID>   (private id, sent to the UDP registrar)
//   connect <OID>        -> connect <host-ip>:<host-port> to the asker, and
//                           connect <asker-ip>:<asker-port> to the host, so both punch
//   connect-relay <OID>  -> connect-relay <port> to the asker and to the host: both send to that
//                           relay port, which passes the asker's datagrams to the host's
//                           registered address and the host's back to the asker's
//   an unknown code      -> connect No game with that code (or connect-relay ...): the game reads a
//                           known word with text that is no address or port as Failed
// UDP registrar: a datagram holding a pid records the address it came from and is answered "OK".
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

var address = IPAddress.Loopback;
int tcpPort = 8890, udpPort = 8809; // the game's defaults (NetworkSettings, NorayOptions)
try
{
    for (int i = 0; i < args.Length; i++)
    {
        string Value() => ++i < args.Length ? args[i] : throw new ArgumentException(args[i - 1] + " needs a value");
        switch (args[i])
        {
            case "--host": address = IPAddress.Parse(Value()); break;
            case "--tcp": tcpPort = ushort.Parse(Value()); break;
            case "--udp": udpPort = ushort.Parse(Value()); break;
            default: throw new ArgumentException("unknown option " + args[i]);
        }
    }
}
catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
{
    Console.Error.WriteLine(e.Message);
    Console.Error.WriteLine("usage: Noray [--host 127.0.0.1] [--tcp 8890] [--udp 8809]");
    return 2;
}

using var stop = new CancellationTokenSource();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });

var server = new Server(address);
var listener = new TcpListener(address, tcpPort);
using var registrar = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
try
{
    listener.Start();
    registrar.Bind(new IPEndPoint(address, udpPort));
}
catch (SocketException e)
{
    Console.Error.WriteLine($"noray: cannot listen on {address} tcp {tcpPort} udp {udpPort}: {e.Message}");
    return 1;
}
Console.WriteLine($"noray listening on {address} tcp {tcpPort} udp {udpPort}");
var registering = server.Registrar(registrar, stop.Token);
while (!stop.IsCancellationRequested)
{
    TcpClient client;
    try { client = await listener.AcceptTcpClientAsync(stop.Token); }
    catch (OperationCanceledException) { break; }
    catch (SocketException) { continue; }
    _ = server.Serve(client, stop.Token);
}
listener.Stop();
await registering;
return 0;

/// <summary>One control connection. Every one may register (the game's guests register too,
/// to get a pid for their own UDP port).</summary>
sealed class Session(NetworkStream stream, CancellationToken stop)
{
    public string? Oid, Pid;
    public volatile IPEndPoint? Udp; // the address the registrar saw the pid come from
    /// <summary>Cancelled when this connection closes; the relays to it as host end then.</summary>
    public readonly CancellationTokenSource Gone = CancellationTokenSource.CreateLinkedTokenSource(stop);

    public void Send(string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        lock (this)
        {
            try { stream.Write(bytes); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }
    }
}

sealed class Server(IPAddress address)
{
    const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // no I, O, 0, 1 to misread
    const int RelayIdleSeconds = 60; // not named by the game: a relay quiet this long is closed
    readonly ConcurrentDictionary<string, Session> _byOid = new(), _byPid = new();

    public async Task Serve(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        client.NoDelay = true;
        var stream = client.GetStream();
        var session = new Session(stream, stop);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        try
        {
            while (await reader.ReadLineAsync(session.Gone.Token) is { } raw)
            {
                var line = raw.Trim();
                var space = line.IndexOf(' ');
                var (word, code) = space < 0 ? (line, "") : (line[..space], line[(space + 1)..].Trim().ToUpperInvariant());
                switch (word)
                {
                    case "register-host": Register(session); break;
                    case "connect": Connect(session, code); break;
                    case "connect-relay": Relay(session, code); break;
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            if (session.Oid != null) _byOid.TryRemove(session.Oid, out Session? _);
            if (session.Pid != null) _byPid.TryRemove(session.Pid, out Session? _);
            session.Gone.Cancel();
        }
    }

    void Register(Session session)
    {
        if (session.Oid == null)
        {
            string oid;
            do oid = RandomNumberGenerator.GetString(CodeLetters, 6); while (!_byOid.TryAdd(oid, session));
            session.Pid = RandomNumberGenerator.GetHexString(32, lowercase: true);
            _byPid[session.Pid] = session;
            session.Oid = oid;
        }
        session.Send("set-oid " + session.Oid);
        session.Send("set-pid " + session.Pid);
    }

    /// <summary>The host under this code with its UDP address, and the asker's UDP address;
    /// null (after the failure line) when either is missing.</summary>
    (Session Host, IPEndPoint HostUdp, IPEndPoint AskerUdp)? Find(Session asker, string word, string code)
    {
        if (!_byOid.TryGetValue(code, out var host) || host.Udp is not { } hostUdp)
        { asker.Send(word + " No game with that code"); return null; }
        if (asker.Udp is not { } askerUdp)
        { asker.Send(word + " Register your UDP port first"); return null; }
        return (host, hostUdp, askerUdp);
    }

    static string Text(IPEndPoint e) => $"{e.Address}:{e.Port}";

    void Connect(Session asker, string code)
    {
        if (Find(asker, "connect", code) is not (var host, var hostUdp, var askerUdp)) return;
        host.Send("connect " + Text(askerUdp));
        asker.Send("connect " + Text(hostUdp));
    }

    void Relay(Session asker, string code)
    {
        if (Find(asker, "connect-relay", code) is not (var host, var hostUdp, var askerUdp)) return;
        var socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(address, 0));
        var port = ((IPEndPoint)socket.LocalEndPoint!).Port;
        _ = Carry(socket, askerUdp, hostUdp, host.Gone.Token);
        host.Send($"connect-relay {port}");
        asker.Send($"connect-relay {port}");
    }

    /// <summary>One relay port: the guest's datagrams go to the host, the host's to the guest,
    /// anyone else's are dropped. Ends with the host's connection, or when quiet too long.</summary>
    static async Task Carry(Socket socket, IPEndPoint guest, IPEndPoint host, CancellationToken gone)
    {
        using var _ = socket;
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(gone);
        var buffer = new byte[65536];
        EndPoint any = new IPEndPoint(guest.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
        while (true)
        {
            idle.CancelAfter(TimeSpan.FromSeconds(RelayIdleSeconds));
            SocketReceiveFromResult got;
            try { got = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, idle.Token); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; }
            var from = (IPEndPoint)got.RemoteEndPoint;
            var to = from.Equals(guest) ? host : from.Equals(host) ? guest : null;
            if (to == null) continue;
            try { await socket.SendToAsync(buffer.AsMemory(0, got.ReceivedBytes), SocketFlags.None, to, idle.Token); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { }
        }
    }

    /// <summary>The UDP registrar: a known pid records where it came from and is answered OK.</summary>
    public async Task Registrar(Socket socket, CancellationToken stop)
    {
        var buffer = new byte[2048];
        var ok = "OK"u8.ToArray();
        EndPoint any = new IPEndPoint(address.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
        while (true)
        {
            SocketReceiveFromResult got;
            try { got = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, stop); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; }
            var pid = Encoding.UTF8.GetString(buffer, 0, got.ReceivedBytes).Trim();
            if (!_byPid.TryGetValue(pid, out var session)) continue;
            session.Udp = (IPEndPoint)got.RemoteEndPoint;
            try { await socket.SendToAsync(ok, SocketFlags.None, got.RemoteEndPoint, stop); }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { }
        }
    }
}
