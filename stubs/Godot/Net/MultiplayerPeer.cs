// Stand-in for GodotSharp 4.4.1's MultiplayerPeer: the same signatures (only the members the project calls).
// A peer queues what happened (connects, disconnects, failures, packets) in order; MultiplayerApi.Poll reads it.
namespace Godot;

public partial class MultiplayerPeer : PacketPeer
{
    public enum ConnectionStatus : long
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2
    }

    public enum TransferModeEnum : long
    {
        Unreliable = 0,
        UnreliableOrdered = 1,
        Reliable = 2
    }

    internal enum NetKind { Connected, Disconnected, Failed, Packet }

    internal readonly record struct NetEvent(NetKind Kind, int Peer, byte[] Data = null);

    internal readonly Queue<NetEvent> Events = new();

    internal MultiplayerPeer() { }

    public void Poll() => Service();

    // Drops every peer at once, with no events (as Godot's Close).
    public void Close()
    {
        Shut();
        Events.Clear();
    }

    // Graceful: PeerDisconnected follows once the peer is gone. Forced: at once, with no event.
    public void DisconnectPeer(int peer, bool force = false) => Kick(peer, force);

    public ConnectionStatus GetConnectionStatus() => Status;

    public int GetUniqueId() => UniqueId;

    internal virtual ConnectionStatus Status => ConnectionStatus.Disconnected;
    internal virtual int UniqueId => 1;
    internal virtual void Service() { }
    internal virtual void Shut() { }
    internal virtual void Kick(int peer, bool force) { }
    internal virtual Error SendTo(int id, byte[] data, TransferModeEnum mode, int channel) => Error.Unconfigured;
}

// Godot's default peer: connected, id 1, alone.
internal sealed class OfflineMultiplayerPeer : MultiplayerPeer
{
    internal override ConnectionStatus Status => ConnectionStatus.Connected;
}
