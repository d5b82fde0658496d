// Stand-in for GodotSharp 4.4.1's MultiplayerApi and SceneMultiplayer: the same signatures (only the members
// the project calls). Poll() polls the MultiplayerPeer and raises the events in the order things happened;
// raw bytes only (SendBytes / PeerPacket), no RPC. Each SceneTree polls its own SceneMultiplayer every frame.
namespace Godot;

public partial class MultiplayerApi : RefCounted
{
    public delegate void PeerConnectedEventHandler(long id);
    public delegate void PeerDisconnectedEventHandler(long id);

    public event PeerConnectedEventHandler PeerConnected;
    public event PeerDisconnectedEventHandler PeerDisconnected;
    public event Action ConnectedToServer;
    public event Action ConnectionFailed;
    public event Action ServerDisconnected;

    internal MultiplayerApi() { }

    // As in Godot, an offline peer (id 1, connected to nobody) until a real one is set.
    public MultiplayerPeer MultiplayerPeer { get; set; } = new OfflineMultiplayerPeer();

    public int GetUniqueId() => MultiplayerPeer?.GetUniqueId() ?? 1;

    public bool IsServer() => GetUniqueId() == 1;

    public Error Poll()
    {
        var peer = MultiplayerPeer;
        if (peer == null) return Error.Ok;
        peer.Poll();
        // A handler may close or replace the peer; then what it still held is dropped.
        while (MultiplayerPeer == peer && peer.Events.TryDequeue(out var e))
        {
            bool fromServer = e.Peer == 1 && peer.GetUniqueId() != 1;
            switch (e.Kind)
            {
                case MultiplayerPeer.NetKind.Connected:
                    PeerConnected?.Invoke(e.Peer);
                    if (fromServer) ConnectedToServer?.Invoke();
                    break;
                case MultiplayerPeer.NetKind.Disconnected:
                    PeerDisconnected?.Invoke(e.Peer);
                    if (fromServer) ServerDisconnected?.Invoke();
                    break;
                case MultiplayerPeer.NetKind.Failed:
                    ConnectionFailed?.Invoke();
                    break;
                case MultiplayerPeer.NetKind.Packet:
                    Receive(e.Peer, e.Data);
                    break;
            }
        }
        return Error.Ok;
    }

    internal virtual void Receive(long id, byte[] packet) { }
}

public partial class SceneMultiplayer : MultiplayerApi
{
    public delegate void PeerPacketEventHandler(long id, byte[] packet);

    public event PeerPacketEventHandler PeerPacket;

    public SceneMultiplayer() { }

    public void DisconnectPeer(int id) => MultiplayerPeer?.DisconnectPeer(id);

    public Error SendBytes(byte[] bytes, int id = 0, MultiplayerPeer.TransferModeEnum mode = MultiplayerPeer.TransferModeEnum.Reliable, int channel = 0)
    {
        if (MultiplayerPeer?.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Connected) return Error.Unconfigured;
        return MultiplayerPeer.SendTo(id, bytes, mode, channel);
    }

    internal override void Receive(long id, byte[] packet) => PeerPacket?.Invoke(id, packet);
}
