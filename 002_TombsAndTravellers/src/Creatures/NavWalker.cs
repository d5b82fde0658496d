using System.Linq;
using Godot;
using TombsAndTravellers.Rules;
using TombsAndTravellers.Rules.Sim;
using TombsAndTravellers.World;

namespace TombsAndTravellers.Creatures;

/// Walks a path query's corridor for one creature. It repaths when the
/// goal moves more than RepathDistance, after a gap in Steer calls, and
/// otherwise every RepathTicks, staggered by creature id. Advancing along
/// the corridor does not trigger a repath.
///
/// Link segments belong to NavLinks links: step onto the pad, have the
/// controller leap (JumpReach) or climb the ladder, and step off at the
/// exit when feet are there. Link crossings time out.
///
/// Stuck detection, on the distance still to travel (point-to-point for
/// one segment, through the rest of the corridor otherwise): after
/// StuckSeconds with less than StuckProgress gained, the first window
/// gets a fresh query; the second one in a row makes the walker give up
/// and report Stuck. The flag holds until the goal moves RepathDistance.
public sealed class NavWalker
{
    const float RepathDistance = 1f;
    const float RepathSeconds = .5f;
    const uint ResumeGapTicks = 3;
    /// <summary>
    /// Ticks per repath period, rounded up so the period is never shorter than RepathSeconds; at a
    /// 1/30 s step this is 15.
    /// </summary>
    internal static readonly uint RepathTicks =
        (uint)Mathf.Ceil(RepathSeconds / Controller.TickDelta);
    const float ReachPoint = .3f;
    const float ReachHeight = .5f;
    const float StuckProgress = .5f;
    const float StuckSeconds = 2f;
    const float LinkSeconds = 10f;
    static readonly uint StuckTicks = (uint)Mathf.Ceil(StuckSeconds / Controller.TickDelta);
    static readonly uint LinkTicks = (uint)Mathf.Ceil(LinkSeconds / Controller.TickDelta);
    const int StuckGiveUp = 2;
    const float FaceDistance = 5;

    readonly Creature _body;
    readonly NavLinks _links;
    readonly NavigationPathQueryParameters3D _query = new()
        { MetadataFlags = NavigationPathQueryParameters3D.PathMetadataFlags.All };
    readonly NavigationPathQueryResult3D _result = new();

    Vector3[] _path = [];
    int[] _types = [];
    long[] _owners = [];
    int _next;
    bool _queried;
    // a gap since the last Steer call means the walker's records are
    // stale, so the next Steer drops any link and re-queries from scratch
    uint _lastSteer;
    float _refDistance = float.MaxValue;
    uint _refTick;
    int _stuckWindows;
    bool _gaveUp;
    Vector3 _gaveUpGoal;
    Vector3 _goal;
    NavLinks.Link? _link;
    uint _linkSince;
    bool _leapStarted;

    public NavWalker(Creature body, NavLinks links)
    {
        _body = body;
        _links = links;
    }

    public bool OnLink => _link != null;
    public Vector3? NextPoint =>
        _next < _path.Length ? _path[_next] : null;

    /// Whether any segment of the current path is the named link
    public bool PathCrossesLink(string linkName) =>
        _types.Index().Any(t => t.Item == (int)NavigationPathQueryResult3D.PathSegmentType.Link &&
                                _links.ById((ulong)_owners[t.Index])?.Name == linkName);

    public Walk Steer(Vector3 goal, uint tick)
    {
        if (_gaveUp)
        {
            if (goal.DistanceTo(_gaveUpGoal) <= RepathDistance)
                return new Walk(System.Numerics.Vector2.Zero, null, null, Stuck: true);
            _gaveUp = false;
            _stuckWindows = 0;
        }
        var feet = _body.GlobalPosition - Vector3.Up * Defs.CentreHeight;
        // Unsigned tick difference; more than ResumeGapTicks without a Steer call counts as a
        // resume.
        bool resumed = tick - _lastSteer > ResumeGapTicks;
        _lastSteer = tick;
        if (resumed) _link = null;
        // Never repath mid-link: a new path would move _next, and CrossLink reads the exit at
        // _next + 1.
        if (_link == null && (!_queried || resumed ||
                              goal.DistanceTo(_goal) > RepathDistance))
        {
            _stuckWindows = 0;
            Repath(feet, goal, resetProgress: true, tick);
        }
        else if (_link == null && (uint)(tick + _body.Id) % RepathTicks == 0)
            Repath(feet, goal, resetProgress: false, tick);
        if (_link is { } link) return CrossLink(link, feet, tick);
        return FollowPath(feet, tick);
    }
    void Repath(Vector3 feet, Vector3 goal, bool resetProgress, uint tick)
    {
        _queried = true;
        _goal = goal;
        _query.Map = _body.GetWorld3D().NavigationMap;
        _query.StartPosition = feet;
        _query.TargetPosition = goal;
        // Only links within this creature's JumpReach appear in the path.
        _query.NavigationLayers = _links.MaskFor(_body.Def.JumpReach);
        NavigationServer3D.QueryPath(_query, _result);
        _path = _result.Path;
        _types = _result.PathTypes;
        _owners = _result.PathOwnerIds;
        // A path of zero or one point leaves _next at the end, so FollowPath stands still without
        // running the stuck check.
        _next = 1; // the first point is the start
        if (resetProgress) ResetProgress(tick);
    }

    /// Fresh distance record from the current spot (start of a path, or a
    /// finished link crossing)
    void ResetProgress(uint tick)
    {
        // MaxValue marks "no reference yet": the next check adopts the distance without clearing
        // the stuck-window count.
        _refDistance = float.MaxValue;
        _refTick = tick;
    }

    Walk FollowPath(Vector3 feet, uint tick)
    {
        if (_next >= _path.Length)
            return new Walk(System.Numerics.Vector2.Zero, null, null);
        // close enough is arrived (one physics step of travel may cover
        // the last stretch to the point)
        var step = Mathf.Max(ReachPoint, _body.Def.WalkSpeed * Controller.TickDelta);
        var target = _path[_next];
        var d = new Vector2(target.X - feet.X, target.Z - feet.Z);
        if (d.Length() <= step && Mathf.Abs(target.Y - feet.Y) <= ReachHeight)
        {
            if (_types[_next] == (int)NavigationPathQueryResult3D.PathSegmentType.Link &&
                _next + 1 < _path.Length &&
                _links.ById((ulong)_owners[_next]) is { } link)
            {
                _link = link;
                _linkSince = tick;
                _leapStarted = false;
                return CrossLink(link, feet, tick);
            }
            _next++;
            // Recursion skips every point already reached this tick and ends at the path's end.
            return FollowPath(feet, tick);
        }
        // the distance to go runs through the rest of the corridor
        if (CheckStuck(RemainingLength(feet), feet, tick) is { } stuck)
            return stuck;
        return new Walk(GodotVectors.ToNum(d.Normalized()), null, null);
    }

    float RemainingLength(Vector3 feet)
    {
        float total = new Vector2(_path[_next].X - feet.X,
                                  _path[_next].Z - feet.Z).Length();
        // Horizontal lengths only, so a climb gains no progress. Example: 3 to the next point plus
        // a 4-long segment after it gives 7.
        for (int i = _next; i + 1 < _path.Length; i++)
            total += new Vector2(_path[i + 1].X - _path[i].X,
                                 _path[i + 1].Z - _path[i].Z).Length();
        return total;
    }

    /// The windowed progress check. A returned walk goes to the caller
    /// verbatim.
    Walk? CheckStuck(float distance, Vector3 feet, uint tick)
    {
        // Each gain of StuckProgress moves the reference, so the window times from the last real
        // gain.
        if (distance <= _refDistance - StuckProgress ||
            _refDistance == float.MaxValue)
        {
            // Skipped for the sentinel, so the repath inside OnStuckWindow keeps the count at one
            // and the next failed window gives up.
            if (_refDistance != float.MaxValue) _stuckWindows = 0;
            _refDistance = distance;
            _refTick = tick;
            return null;
        }
        if (tick - _refTick < StuckTicks) return null;
        return OnStuckWindow(feet, tick);
    }

    /// One progress window closed without enough progress: repath before
    /// the second one counts; on the second, give up
    Walk? OnStuckWindow(Vector3 feet, uint tick)
    {
        // With StuckGiveUp 2 the first failed window repaths and the second gives up.
        if (++_stuckWindows >= StuckGiveUp)
        {
            _gaveUp = true;
            _gaveUpGoal = _goal;
            return new Walk(System.Numerics.Vector2.Zero, null, null, Stuck: true);
        }
        Repath(feet, _goal, resetProgress: true, tick);
        return null;
    }

    /// Drive the link: climb a ladder, or walk to within leap reach of the
    /// exit and hand the leap to the controller. Done when feet are at the
    /// exit — two steps along the path. A crossing that takes too long
    /// counts as a stuck window.
    Walk CrossLink(NavLinks.Link link, Vector3 feet, uint tick)
    {
        var exit = _path[_next + 1];
        if (tick - _linkSince > LinkTicks)
        {
            _link = null;
            // When no give-up walk comes back, OnStuckWindow has already repathed.
            if (OnStuckWindow(feet, tick) is { } stuck) return stuck;
            return new Walk(System.Numerics.Vector2.Zero, null, null);
        }
        var d = new Vector2(exit.X - feet.X, exit.Z - feet.Z);
        bool arrived = d.Length() <= ReachPoint && Mathf.Abs(exit.Y - feet.Y) <= ReachHeight;
        var ladder = link.Ladder;
        if (ladder != null)
            return CrossLadder(ladder, exit, feet, arrived, tick);
        // The controller owns the motion during a leap; the flag makes landing end the link.
        if (_body.Controller.Leaping) { _leapStarted = true; return new Walk(System.Numerics.Vector2.Zero, null, null); }
        if (_leapStarted || arrived) { FinishLink(feet, tick, arrived); return new Walk(System.Numerics.Vector2.Zero, null, null); }
        var steer = new Vector2(exit.X - feet.X, exit.Z - feet.Z);
        // Walks toward the exit until within JumpReach, then stands. The exit is sent every tick
        // as the leap target.
        return new Walk(steer.Length() > _body.Def.JumpReach ? GodotVectors.ToNum(steer.Normalized()) : System.Numerics.Vector2.Zero,
                        GodotVectors.ToNum(exit), null);
    }

    /// Push toward the wall to climb up, away from it to climb down, and
    /// keep facing the wall
    Walk CrossLadder(Ladder ladder, Vector3 exit, Vector3 feet, bool arrived, uint tick)
    {
        if (arrived)
        {
            _link = null;
            // Skips the pad and the exit point.
            _next += 2;
            ResetProgress(tick);
            return new Walk(System.Numerics.Vector2.Zero, null, null);
        }
        var towardWall = ladder.TowardWall;
        var face = feet + new Vector3(towardWall.X, 0, towardWall.Y) * FaceDistance;
        // Climb direction follows whether the exit is above the feet; the face point lies
        // FaceDistance toward the wall at feet height.
        return new Walk(GodotVectors.ToNum(exit.Y > feet.Y ? towardWall : -towardWall),
                        null, GodotVectors.ToNum(face));
    }

    /// Link done: on arrival move past the exit, otherwise repath from
    /// wherever the leap landed
    void FinishLink(Vector3 feet, uint tick, bool arrived)
    {
        _link = null;
        if (arrived) { _next += 2; ResetProgress(tick); return; }
        Repath(feet, _goal, resetProgress: true, tick);
    }
}
