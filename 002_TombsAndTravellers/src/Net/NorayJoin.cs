namespace TombsAndTravellers.Net;

using System.Threading.Tasks;
using TombsAndTravellers.Rules.Net;

/// <summary>What the registrar said the join is. Each case can be
/// handled on its own; later decisions do not have to be forced
/// through the wording the registrar used at the beginning.</summary>
public abstract record NorayJoin
{
    /// <param name="Ip">Whom to open the path to.</param>
    /// <param name="Port">Their port.</param>
    /// <param name="LocalPort">Our port.</param>
    public sealed record Direct(
        string Ip,
        int Port,
        int LocalPort) : NorayJoin;

    /// <param name="Ip">The registrar itself.</param>
    /// <param name="Port">The port it told us.</param>
    /// <param name="LocalPort">Our port.</param>
    public sealed record Relay(
        string Ip,
        int Port,
        int LocalPort) : NorayJoin;

    /// <param name="Why">What the registrar said.</param>
    public sealed record NotFound(string Why) : NorayJoin;

    public sealed record Unreachable : NorayJoin;
}

/// <summary>How long to wait between attempts, and when to give up.</summary>
public sealed record NorayOptions(
    int RegistrarPort = 8809,
    double TcpSeconds = 5.0,
    double UdpSeconds = 5.0,
    double HandshakeSeconds = 8.0,
    double AnswerSeconds = 5.0,
    double IntervalSeconds = 0.1);

/// <summary>An open path, kept for as long as it is being looked
/// after.</summary>
public sealed class NorayHost : System.IDisposable
{
    private readonly NorayLink _link;
    private readonly System.Threading.CancellationTokenSource _stop = new();
    private readonly NorayOptions _options;
    private Godot.ENetConnection? _connection;

    /// <summary>The six-character code.</summary>
    public string Code { get; }

    /// <summary>The port that was actually opened.</summary>
    public int LocalPort { get; }

    /// <summary>Whether the connection to the registrar is gone.</summary>
    public bool Lost { get; private set; }

    internal NorayHost(NorayLink link, string code, int localPort,
        NorayOptions options)
    {
        _link = link;
        Code = code;
        LocalPort = localPort;
        _options = options;
    }

    /// <summary>Say which connection packets are to be read from.</summary>
    public void Serve(Godot.ENetConnection connection) => _connection = connection;

    /// <summary>Handles what the registrar has said since last time.</summary>
    public void Poll()
    {
        _link.Pump();
        Lost = !_link.IsOpen;

        while (_link.TryNext(out NorayLine? line))
        {
            // Each handshake runs on its own without being awaited, so several players announced
            // close together are handled at the same time and Poll never waits on them.
            _ = line switch
            {
                NorayLine.Connect connect => Blast(connect.Ip, connect.Port),
                NorayLine.ConnectRelay relay => Blast(_link.Ip, relay.Port),
                NorayLine.SetOid or NorayLine.SetPid or NorayLine.Failed or NorayLine.Other
                    => Task.CompletedTask,
                null => throw new System.InvalidOperationException("empty line"),
            };
        }
    }

    /// <summary>
    /// Send the packet again after every interval until the handshake
    /// time is up: any one of them could turn out to have been dropped.
    /// </summary>
    /// <param name="ip">Where the packets are to go.</param>
    /// <param name="port">The port they are to go to.</param>
    private async Task Blast(string ip, int port)
    {
        byte[] packet = NorayHandshake.Bytes(NorayHandshake.Blast);

        try
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();

            // Nothing is sent before Serve is called, and the loop ends on its next pass once
            // Dispose clears the connection.
            while (clock.Elapsed.TotalSeconds < _options.HandshakeSeconds && _connection != null)
            {
                _connection.SocketSend(ip, port, packet);
                // With the defaults this sends about 80 packets per announced player, 8 seconds at
                // 0.1 second intervals.
                await Task.Delay(
                    System.TimeSpan.FromSeconds(_options.IntervalSeconds),
                    _stop.Token);
            }
        }
        catch (System.OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // Cancel first, so pending delays end before the connection and link go away.
        _stop.Cancel();
        _connection = null;
        _link.Dispose();
    }
}
