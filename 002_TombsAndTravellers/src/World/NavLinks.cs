using System.Collections.Generic;
using System.Linq;
using Godot;
using TombsAndTravellers.Rules.Ai;

namespace TombsAndTravellers.World;

/// <summary>
/// The level's navigation links, the NavigationLink3D children of its "Links" node. Each link gets
/// a navigation layer of its own after the floor's, so a path query's mask (MaskFor) lets into the
/// path only the links that a creature may take (Links.MayTake: a ladder, or a jump within reach).
/// </summary>
public sealed class NavLinks
{
    /// <summary>The floor's layer; the links take the layers after it, 31 at most.</summary>
    const uint FloorLayer = 1;

    /// <summary>One link: its node's instance id (a path's owner id), name, world ends, the ladder
    /// it climbs if its start or end stands in one, and its layer bit.</summary>
    public sealed record Link(ulong Id, string Name, Vector3 Start, Vector3 End, Ladder Ladder, uint Layer);

    readonly List<Link> _links;

    NavLinks(List<Link> links) => _links = links;

    /// <summary>Gives each link of the room its layer and lists them.</summary>
    public static NavLinks Assign(Node room)
    {
        var links = new List<Link>();
        foreach (var node in room.GetNode("Links").GetChildren(false).OfType<NavigationLink3D>())
        {
            var layer = FloorLayer << (links.Count % 31 + 1);
            node.NavigationLayers = layer;
            var start = node.GlobalTransform * node.StartPosition;
            var end = node.GlobalTransform * node.EndPosition;
            links.Add(new Link(node.GetInstanceId(), node.Name, start, end, Ladder.At(start) ?? Ladder.At(end), layer));
        }
        return new NavLinks(links);
    }

    /// <summary>The floor's layer and the layers of every link that a creature of this jump reach
    /// may take.</summary>
    public uint MaskFor(float jumpReach) =>
        _links.Where(l => Links.MayTake(l.Start.ToNum(), l.End.ToNum(), jumpReach, l.Ladder != null))
              .Aggregate(FloorLayer, (mask, l) => mask | l.Layer);

    /// <summary>The link whose node has this instance id, if any.</summary>
    public Link? ById(ulong id) => _links.FirstOrDefault(l => l.Id == id);
}
