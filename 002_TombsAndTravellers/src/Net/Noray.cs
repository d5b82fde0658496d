using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using TombsAndTravellers.Rules.Net;
namespace TombsAndTravellers.Net;
/// <summary>
/// The network-facing half of the Noray protocol: we hold the control connection, press UDP
/// registrations at the relay, punch, and fall back to the relay. The pure protocol half - the
/// grammar and the handshake state - lives in TombsAndTravellers.Rules.Net.
/// </summary>
public static class Noray
{
    static NorayLink _guestLink;
    /// <summary>
    /// The caller's token linked with a TcpSeconds deadline, so a dead TCP connect or a quiet
    /// line ends rather than hanging.
    /// </summary>
    static CancellationTokenSource Reach(CancellationToken ct, NorayOptions o)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        source.CancelAfter(TimeSpan.FromSeconds(o.TcpSeconds));
        return source;
    }
    /// <summary>
    /// Host a game through Noray. On success the returned NorayHost owns the control link and
    /// the UDP port that Noray registered for it.
    /// </summary>
    public static async Task<NorayHost> RegisterHost(string host, int port, CancellationToken ct, NorayOptions options = null)
    {
        var o = options ?? new NorayOptions();
        NorayLink link = null;
        try
        {
            using var reach = Reach(ct, o);
            link = await NorayLink.Open(host, port, o, reach.Token);
            if (link == null) return null;
            var (oid, pid) = await Register(link, o, reach.Token);
            // The link has not been handed to a NorayHost yet, so it is disposed here on failure.
            if (oid == null || pid == null) { link.Dispose(); return null; }
            // The caller's token goes here rather than reach's, so this step is bounded by
            // UdpSeconds and not by whatever remains of the TcpSeconds deadline.
            var udpPort = await RegisterUdp(link.Ip, pid, o, ct);
            if (udpPort is not { } udp) { link.Dispose(); return null; }
            return new NorayHost(link, oid, udp, o);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ArgumentException or SocketException)
        {
            // link is still null if Open threw, because Open disposes its own half-built link
            // before rethrowing.
            link?.Dispose();
            return null;
        }
    }
    /// <summary>
    /// Join a game by its code through Noray. Direct when the punch succeeds; otherwise (or when
    /// relayOnly is set) the relay socket Noray assigned carries the game, with the same handshake.
    /// </summary>
    public static async Task<NorayJoin> Join(string host, int port, string code, CancellationToken ct, bool relayOnly = false, NorayOptions options = null)
    {
        var o = options ?? new NorayOptions();
        // Only one guest link is held at a time, so starting a new join closes the previous
        // session's link.
        _guestLink?.Dispose(); // a link that outlived its game
        _guestLink = null;
        NorayLink link = null;
        try
        {
            using var reach = Reach(ct, o);
            link = await NorayLink.Open(host, port, o, reach.Token);
            if (link == null) return new NorayJoin.Unreachable();
            var pid = (await Register(link, o, reach.Token)).pid;
            // Like RegisterUdp in RegisterHost, this step runs on ct alone, with its own
            // UdpSeconds, AnswerSeconds and HandshakeSeconds limits.
            var result = await JoinOver(link, pid, code, relayOnly, o, ct);
            // A successful join keeps the link open for the life of the session.
            if (result is NorayJoin.Direct or NorayJoin.Relay) _guestLink = link;
            else link.Dispose();
            return result;
        }
        catch (Exception ex) when (ex is OperationCanceledException or ArgumentException or SocketException)
        {
            link?.Dispose();
            return new NorayJoin.Unreachable();
        }
    }
    static async Task<NorayJoin> JoinOver(NorayLink link, string pid, string code, bool relayOnly, NorayOptions o, CancellationToken ct)
    {
        // If Register timed out before a pid arrived, there is nothing to register over UDP, so
        // the join is Unreachable.
        var udp = pid == null ? null : await RegisterUdp(link.Ip, pid, o, ct);
        if (udp is not { } local) return new NorayJoin.Unreachable(); // our registered UDP port
        if (!relayOnly)
        {
            var answer = await Ask(link, "connect", code, o, ct);
            if (answer is NorayLine.Connect c && await Handshake(local, c.Ip, c.Port, o, ct))
                return new NorayJoin.Direct(c.Ip, c.Port, local);
            // If Noray answered Connect but the punch failed, we fall through to the relay. If it
            // answered Failed or nothing, the relay is not tried.
            if (answer is not NorayLine.Connect) return Refused(answer);
        }
        // With relayOnly set, this is the first command sent for the code.
        var relayAnswer = await Ask(link, "connect-relay", code, o, ct);
        if (relayAnswer is not NorayLine.ConnectRelay r)
            return Refused(relayAnswer);
        return await Handshake(local, link.Ip, r.Port, o, ct) ? new NorayJoin.Relay(link.Ip, r.Port, local) : new NorayJoin.Unreachable();
    }
    static NorayJoin Refused(NorayLine answer) => answer switch
    {
        NorayLine.Failed f => new NorayJoin.NotFound(f.Text),
        NorayLine.SetOid or NorayLine.SetPid or NorayLine.Connect or NorayLine.ConnectRelay or NorayLine.Other => new NorayJoin.Unreachable(),
        null => new NorayJoin.Unreachable()
    };
    /// <summary>
    /// register-host is answered with an oid and a pid; wait until both have arrived.
    /// </summary>
    static async Task<(string oid, string pid)> Register(NorayLink link, NorayOptions o, CancellationToken ct)
    {
        string oid = null, pid = null;
        link.Send("register-host");
        // oid and pid may arrive in either order. On timeout, whichever is missing stays null, and
        // callers must check for it.
        await link.Wait(line =>
        {
            if (line is NorayLine.SetOid a) oid = a.Oid;
            else if (line is NorayLine.SetPid b) pid = b.Pid;
            return oid != null && pid != null;
        }, o.TcpSeconds, ct);
        return (oid, pid);
    }
    /// <summary>
    /// Send a command and wait for the answer that follows it; anything else that arrives
    /// meanwhile is skipped.
    /// </summary>
    static async Task<NorayLine> Ask(NorayLink link, string command, string code, NorayOptions o, CancellationToken ct)
    {
        NorayLine answer = null;
        link.Send(command + " " + code);
        // The assignment yields the line itself, which is non-null, so the predicate accepts.
        // Every other line maps to null and is dropped from the queue.
        await link.Wait(line => line switch
        {
            NorayLine.Connect or NorayLine.ConnectRelay or NorayLine.Failed => answer = line,
            _ => null
        } is not null, o.AnswerSeconds, ct);
        return answer;
    }

    /// <summary>
    /// Send the pid from a freshly bound port until Noray acknowledges; returns that port.
    /// </summary>
    static async Task<int?> RegisterUdp(string ip, string pid, NorayOptions o, CancellationToken ct)
    {
        var udp = new PacketPeerUdp();
        try
        {
            // Port 0 lets the OS pick a free port. That port number is what Noray records, and
            // Handshake rebinds it after this socket closes.
            if (udp.Bind(0, "*", 65536) != Error.Ok) return null;
            udp.SetDestAddress(ip, o.RegistrarPort);
            var packet = Encoding.UTF8.GetBytes(pid);
            var clock = Stopwatch.StartNew();
            // The pid is resent every IntervalSeconds, for example about 50 sends when UdpSeconds
            // is 5 and IntervalSeconds is 0.1.
            while (clock.Elapsed.TotalSeconds < o.UdpSeconds)
            {
                udp.PutPacket(packet);
                // All queued packets are drained, and any reply other than "OK" is ignored.
                while (udp.GetAvailablePacketCount() > 0)
                    if (Encoding.UTF8.GetString(udp.GetPacket()) == "OK") return udp.GetLocalPort();
                // Cancellation throws here. The finally still closes the socket, and the callers'
                // catch turns the exception into a failed result.
                await Task.Delay(TimeSpan.FromSeconds(o.IntervalSeconds), ct);
            }
            return null;
        }
        finally { udp.Close(); }
    }
    /// <summary>
    /// Exchange handshake packets with the peer until the handshake completes or the time runs
    /// out; a partial handshake still counts.
    /// </summary>
    static async Task<bool> Handshake(int localPort, string ip, int port, NorayOptions o, CancellationToken ct)
    {
        var udp = new PacketPeerUdp();
        try
        {
            // Binding the registered port makes our packets leave from the source port that Noray
            // and the peer expect.
            if (udp.Bind(localPort, "*", 65536) != Error.Ok) return false;
            udp.SetDestAddress(ip, port);
            var shake = new NorayHandshake();
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < o.HandshakeSeconds)
            {
                // Incoming packets are read before sending, so the packet sent next carries the
                // handshake state they produced.
                while (udp.GetAvailablePacketCount() > 0)
                    if (shake.Receive(Encoding.ASCII.GetString(udp.GetPacket()))) return true;
                udp.PutPacket(NorayHandshake.Bytes(shake.ToString()));
                await Task.Delay(TimeSpan.FromSeconds(o.IntervalSeconds), ct);
            }
            // A timeout after a partial exchange still reports success.
            return shake.Partial;
        }
        finally { udp.Close(); }
    }

    /// <summary>
    /// Resolve a hostname to an IP for every transport here, TCP control link included:
    /// StreamPeerTcp and PacketPeerUdp both take an IP literal. Literals pass through in
    /// normalised form; names go through Dns.GetHostAddressesAsync on the IPv4 family.
    /// Returns null when the name does not resolve.
    /// </summary>
    internal static async Task<string> Resolve(string host, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var parsed)) return parsed.ToString();
        try
        {
            // Only IPv4 addresses are requested, and the first one is used.
            var addresses = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct);
            return addresses.Length > 0 ? addresses[0].ToString() : null;
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return null;
        }
    }
}
/// <summary>
/// One Noray control connection: open, send lines, and read the lines that come back as typed
/// variants; the reassembly of chunks into lines lives in NorayLines.
/// </summary>
internal sealed class NorayLink : IDisposable
{
    readonly StreamPeerTcp _tcp = new();
    readonly NorayLines _lines = new();
    readonly Queue<NorayLine> _queue = new();
    /// <summary>The resolved address of the Noray server.</summary>
    public string Ip { get; }
    NorayLink(string ip) { Ip = ip; }
    public static async Task<NorayLink> Open(string host, int port, NorayOptions o, CancellationToken ct)
    {
        var address = await Noray.Resolve(host, ct);
        if (address == null) return null;
        var link = new NorayLink(address);
        try
        {
            if (link._tcp.ConnectToHost(address, port) != Error.Ok) { link.Dispose(); return null; }
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < o.TcpSeconds)
            {
                link._tcp.Poll();
                var status = link._tcp.GetStatus();
                // Nagle is disabled so each short command line is sent without delay.
                if (status == StreamPeerTcp.Status.Connected) { link._tcp.SetNoDelay(true); return link; }
                // Any status other than Connecting, such as an error, ends the wait early instead
                // of polling until the deadline.
                if (status != StreamPeerTcp.Status.Connecting) break;
                await Task.Delay(20, ct);
            }
        }
        catch (OperationCanceledException) { link.Dispose(); throw; }
        link.Dispose();
        return null;
    }
    public bool IsOpen => _tcp.GetStatus() == StreamPeerTcp.Status.Connected;
    public void Send(string line) => _tcp.PutData(Encoding.UTF8.GetBytes(line + "\n"));
    /// <summary>Poll the socket and turn whatever arrived into queued commands.</summary>
    public void Pump()
    {
        _tcp.Poll();
        // If the link has closed, bytes still buffered are not read.
        if (!IsOpen) return;
        var available = _tcp.GetAvailableBytes();
        if (available <= 0) return;
        foreach (var raw in _lines.Feed(_tcp.GetUtf8String(available)))
            _queue.Enqueue(NorayLine.Parse(raw));
    }
    public bool TryNext(out NorayLine line) => _queue.TryDequeue(out line);
    /// <summary>
    /// Pump until <paramref name="done"/> accepts a line (true), or the clock runs out or the
    /// link closes (false). Lines it does not accept are discarded.
    /// </summary>
    public async Task<bool> Wait(Func<NorayLine, bool> done, double seconds, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        // A limit of zero or less returns false without pumping even once.
        while (clock.Elapsed.TotalSeconds < seconds)
        {
            Pump();
            while (TryNext(out var line))
            {
                if (done(line)) return true;
            }
            if (!IsOpen) return false;
            await Task.Delay(20, ct);
        }
        return false;
    }
    public void Dispose() => _tcp.DisconnectFromHost();
}
