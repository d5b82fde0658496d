using System;
using System.Collections.Generic;
using Godot;
using TombsAndTravellers.Rules.Net;

namespace TombsAndTravellers.Net
{
    // The wire. Hands up "a peer spoke" (id → Message) and that's it. One id namespace on both
    // sides; id 1 is the server.
    public partial class Transport : Node
    {
        private const int ReliableChannel = 0; // reliable-ordered
        private const int UnreliableChannel = 1; // unreliable

        private SceneMultiplayer? _mp;

        /// <summary>
        /// On by default, so a configured sim applies from the start. With neither sim set, the
        /// flag has no effect.
        /// </summary>
        public bool SimOn { get; private set; } = true;
        public NetSim? OutSim { get; set; }
        public NetSim? InSim { get; set; }

        // id 1 is the server (always), so the client side needs no separate field.
        public event Action<int, Message>? Received;
        public event Action<int>? PeerConnected;
        public event Action<int>? PeerDisconnected;
        public event Action<int>? BadPacket; // a packet that wouldn't decode

        public long BytesIn { get; private set; }
        public long BytesOut { get; private set; }

        public override void _EnterTree() // bind to whichever multiplayer this node is under
        {
            _mp = (SceneMultiplayer)Multiplayer;
            _mp.PeerPacket += OnPacket;
            _mp.PeerConnected += OnPeerConnected;
            _mp.PeerDisconnected += OnPeerDisconnected;
        }

        public override void _ExitTree()
        {
            // Assumes _EnterTree ran. Each subscription there has its matching removal here, so
            // re-entering the tree does not double the handlers.
            _mp!.PeerPacket -= OnPacket;
            _mp.PeerConnected -= OnPeerConnected;
            _mp.PeerDisconnected -= OnPeerDisconnected;
        }

        private void OnPeerConnected(long id)
        {
            PeerConnected?.Invoke((int)id);
        }

        private void OnPeerDisconnected(long id)
        {
            PeerDisconnected?.Invoke((int)id);
        }

        // peer: playerId (1 = the server, from a client).
        public void Send(int peer, Message msg, bool reliable)
        {
            // Encoding happens before the sim, so queued frames hold the final wire bytes.
            byte[] bytes = Codec.Encode(msg);
            if (OutSim == null || !SimOn)
            {
                SendRaw(peer, bytes, reliable);
                return;
            }
            OutSim.Send(Prefix(peer, reliable, bytes), NowMs(), reliable);
        }

        /// <summary>
        /// Frame layout is byte 0 for the reliable flag (1 or 0), bytes 1 to 4 for the peer id, and
        /// the payload from byte 5. A 10-byte payload becomes 15 bytes. FlushSims slices at the
        /// same offsets, so both must change together.
        /// </summary>
        private static byte[] Prefix(int peer, bool reliable, byte[] bytes) // {reliable flag, peer id, payload}
        {
            var framed = new byte[bytes.Length + 1 + sizeof(int)];
            framed[0] = (byte)(reliable ? 1 : 0);
            BitConverter.TryWriteBytes(framed.AsSpan(1), peer);
            bytes.CopyTo(framed, 1 + sizeof(int));
            return framed;
        }

        private void SendRaw(int peer, byte[] bytes, bool reliable)
        {
            if (_mp!.MultiplayerPeer.GetConnectionStatus() != MultiplayerPeer.ConnectionStatus.Connected)
            {
                return; // pre-connect (or dropped): SendBytes asserts on a non-connected peer in Debug
            }
            // Only bytes actually handed to the peer are counted, so packets skipped while
            // disconnected never appear in the outgoing rate.
            BytesOut += bytes.Length;
            _mp.SendBytes(bytes, peer, reliable ? MultiplayerPeer.TransferModeEnum.Reliable : MultiplayerPeer.TransferModeEnum.Unreliable, reliable ? ReliableChannel : UnreliableChannel);
        }

        private void OnPacket(long id, byte[] bytes)
        {
            // Counted on arrival, before any simulated delay and before decoding, so undecodable
            // packets still add to the incoming rate.
            BytesIn += bytes.Length;
            if (InSim == null || !SimOn)
            {
                Deliver((int)id, bytes);
                return;
            }
            // The flag comes from the payload itself, so inbound frames share the outbound layout
            // and one slicing rule.
            bool reliable = Codec.IsReliable(bytes);
            InSim.Send(Prefix((int)id, reliable, bytes), NowMs(), reliable);
        }

        private void Deliver(int peer, byte[] bytes)
        {
            Message msg;
            try
            {
                msg = Codec.Decode(bytes);
            }
            catch (System.IO.InvalidDataException e)
            {
                // A malformed packet is attacker-reachable — count and drop, don't crash.
                GD.Print($"Dropped bad packet from peer {peer}: {e.Message}");
                BadPacket?.Invoke(peer);
                return;
            }
            Received?.Invoke(peer, msg);
        }

        public void SetSim(bool on) // releases everything it holds before switching off
        {
            if (!on)
            {
                // Infinity makes every queued item due, so nothing waits in a queue that the off
                // path would bypass.
                FlushSims(double.PositiveInfinity);
            }
            SimOn = on;
        }

        // Drains anything still sitting in either impairment queue each frame, so queued items
        // go out when due instead of waiting for the next Send.
        public override void _Process(double delta) // keeps the delay clock moving between sends
        {
            FlushSims(NowMs());
        }

        private void FlushSims(double now)
        {
            if (OutSim != null)
            {
                foreach (byte[] framed in OutSim.Due(now))
                {
                    // Reverses Prefix: peer id from offset 1, payload from offset 5, and a flag of
                    // 1 means reliable.
                    SendRaw(BitConverter.ToInt32(framed, 1), framed[(1 + sizeof(int))..], framed[0] == 1);
                }
            }
            if (InSim != null)
            {
                foreach (byte[] framed in InSim.Due(now))
                {
                    Deliver(BitConverter.ToInt32(framed, 1), framed[(1 + sizeof(int))..]);
                }
            }
        }

        public static double NowMs()
        {
            // Fractional milliseconds from the engine's microsecond clock. Sim due times and the
            // overlay's rates share this clock.
            return Time.GetTicksUsec() / 1000.0;
        }
    }
}
