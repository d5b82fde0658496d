using System.Collections.Generic;
using System.Numerics;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Senses;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Net;

/// <summary>
/// What each remote player can see, and the spawns and despawns that bring
/// players into, and out of, agreement. The host decides alone; a caller is
/// never trusted to say what it perceived.
/// </summary>
public sealed class Interest
{
    private readonly IRaycaster _ray;
    private readonly System.Action<int, Message> _sendReliable;
    private readonly Dictionary<int, View> _views;

    public Interest(IRaycaster ray, System.Action<int, Message> sendReliable)
    {
        _ray = ray;
        _sendReliable = sendReliable;
        _views = new Dictionary<int, View>();
    }

    public bool Knows(int peer, int creatureId)
        => _views.TryGetValue(peer, out var v) && v.Known.ContainsKey(creatureId);

    /// <summary>Forgets a player who no longer needs anything.</summary>
    public void Remove(int peer) => _views.Remove(peer);

    /// <param name="peer">The player to whom this belongs.</param>
    /// <param name="hero">Their hero; always seen, so a shadowed hero cannot blind its owner.</param>
    /// <param name="eye">The live eye node whose origin and direction are sampled this frame.</param>
    /// <param name="all">Every creature in the level.</param>
    public List<Creature> Update(int peer, Creature hero, Creature eye, List<Creature> all)
    {
        // A peer's first Update creates its view, so everything visible then is spawned.
        if (!_views.TryGetValue(peer, out var view))
        {
            view = _views[peer] = new View();
        }

        // The returned list is reused, so the next Update for this peer overwrites it.
        view.Now.Clear();
        view.Visible.Clear();

        // One pose for the whole frame, taken from the eye.
        var pose = new Pose(Perception.EyeAt(eye.Position.ToNum()), (-eye.GlobalBasis.Z).ToNum());

        for (var i = 0; i < all.Count; i++)
        {
            var c = all[i];
            var p = c.Position.ToNum();
            // Allies are always sent.
            if (c == hero || c.Def.Team == Team.Heroes || Perception.Sees(eye.Def, pose, p, c.Lit, _ray))
            {
                view.Now.Add(c.Id);
                view.Visible.Add(c);
                // The hero is never sent as a spawn, yet it is kept in Known, and it is always in
                // Now, so it is never despawned.
                if (c != hero && !view.Known.ContainsKey(c.Id))
                {
                    _sendReliable(peer, new Spawned(c.Id, c.DefIndex, p));
                }

                // Updated every visible frame, so a despawn carries the last position seen.
                view.Known[c.Id] = (c.DefIndex, p);
            }
        }

        // Ids are gathered first because removing from Known while walking its keys would throw.
        view.Left.Clear();
        foreach (var id in view.Known.Keys)
        {
            if (!view.Now.Contains(id))
            {
                view.Left.Add(id);
            }
        }

        foreach (var id in view.Left)
        {
            var (def, at) = view.Known[id];
            view.Known.Remove(id);
            _sendReliable(peer, new Despawned(id, def, at));
        }

        return view.Visible;
    }

    private sealed class View
    {
        public readonly Dictionary<int, (byte Def, Vector3 At)> Known = new();
        public readonly HashSet<int> Now = new();
        public readonly List<Creature> Visible = new();
        public readonly List<int> Left = new();
    }
}
