using Godot;
using TombsAndTravellers.Rules.Net;

namespace TombsAndTravellers.Net;

/// <summary>
/// Answers LAN queries on the listen socket, from a node in the tree so it runs
/// with whatever screen is up. Plain UDP, no ENet.
/// </summary>
public partial class LanAnswer : Node
{
    public int ListenPort { get; set; } = Lan.Port;

    /// <summary>What to tell the asking players, read when a query arrives.</summary>
    public System.Func<LanGame>? Describe { get; set; }

    private readonly PacketPeerUdp _udp = new();
    private bool _listening;

    public override void _Ready()
    {
        var err = _udp.Bind(ListenPort);
        if (err == Error.Ok)
        {
            // Left false on a failed bind, so _Process never reads the socket.
            _listening = true;
        }
        else
        {
            // The game runs on without LAN listing; say why.
            GD.PushWarning($"LAN listing is off: UDP {ListenPort} could not be bound ({err})");
        }
    }

    public override void _Process(double delta)
    {
        while (_listening && _udp.GetAvailablePacketCount() > 0)
        {
            // Every queued packet is read each frame; anything that is not a query is dropped.
            if (!Lan.IsQuery(_udp.GetPacket()))
            {
                continue; // not a query
            }

            // The reply goes back to the asker's own address and port.
            _udp.SetDestAddress(_udp.GetPacketIP(), _udp.GetPacketPort());
            // Describe must be set before the first query arrives.
            _udp.PutPacket(Lan.Encode(Describe!()));
        }
    }

    public override void _ExitTree() => _udp.Close();
}
