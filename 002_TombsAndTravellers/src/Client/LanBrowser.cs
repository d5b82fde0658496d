using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TombsAndTravellers.Rules.Net;
namespace TombsAndTravellers.Client;
/// <summary>Listens out for games on the local network: asks once a second, forgets a game that has gone a few seconds without answering.</summary>
public partial class LanBrowser : Node {
	private const double AskEvery = 1.0, ForgetAfter = 3.5;
	private readonly PacketPeerUdp _udp = new();
	// The game and when it was last heard from, stamped on OUR clock rather than the game's, so clocks on two machines need not agree.
	private readonly Dictionary<string, (LanGame Game, double Seen)> _games = [];
	private double _clock;

	/// <summary>Where to ask after them. Defaults to broadcast on the local segment.</summary>
	public string TargetAddress { get; set; } = "255.255.255.255";
	public int TargetPort { get; set; } = Lan.Port;
	private double _nextAsk;

	/// <summary>The host's address with the game it listed.</summary>
	public IReadOnlyList<(string Address, LanGame Game)> Games {
		get {
			return [.. _games.Select(g => (g.Key, g.Value.Game))];
		}
	}
	public event Action? Changed;

	public override void _Ready() {
		_udp.SetBroadcastEnabled(true);
		// The target is read only once here, so changing TargetAddress or TargetPort afterwards
		// does not redirect queries.
		_udp.SetDestAddress(TargetAddress, TargetPort);
	}
	public override void _Process(double delta) {
		_clock += delta;
		bool changed = false;
		// _nextAsk starts at zero, so the first frame asks straight away.
		if (_clock >= _nextAsk) {
			// Ask again every second, since a game may start while we sit at the menu.
			_nextAsk = _clock + AskEvery;
			_udp.PutPacket(Lan.Query(Codec.Version));
		}
		while (_udp.GetAvailablePacketCount() > 0) {
			var data = _udp.GetPacket();
			string host = _udp.GetPacketIP();
			if (Lan.Decode(data) is { } game) {
				// A change is flagged only for a new host or a different listing. A repeat reply
				// just refreshes the stamp.
				changed |= !_games.TryGetValue(host, out var old) || old.Game != game;
				_games[host] = (game, _clock);
			}
		}
		// ToArray gathers stale hosts before removal, since changing the dictionary
		// mid-enumeration throws. Asking each second, a host survives about three missed replies.
		foreach (string host in _games.Where(g => _clock - g.Value.Seen > ForgetAfter).Select(g => g.Key).ToArray())
			changed |= _games.Remove(host);
		if (changed) Changed?.Invoke();
	}
	public override void _ExitTree() => _udp.Close();
}
