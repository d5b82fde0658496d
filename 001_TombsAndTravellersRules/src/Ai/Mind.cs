using System;
using System.Collections.Generic;
using System.Numerics;
using TombsAndTravellers.Rules.Senses;

namespace TombsAndTravellers.Rules.Ai;

/// <summary>
/// A monster's current intent. A percept in, a mind out. '<see cref="Engage"/>' is the pursuit of a seen target,
/// '<see cref="Investigate"/>' runs down a heard noise, and '<see cref="Search"/>' is a recent contact not yet
/// accepted as gone.
/// </summary>
public abstract record Mind(uint Since)
{
    public const float InvestigateSeconds = 10f;
    public const float SearchSeconds = 6f;
    public const float ArriveDistance = 1f;
    public const float ReactionSeconds = 0.4f;
    public const float MinStateSeconds = 0.4f;

    /// <summary>
    /// Seconds become ticks at 30 ticks a second, so 10 s is 300 ticks.
    /// </summary>
    public static readonly uint InvestigateTicks = (uint)Math.Round(InvestigateSeconds * 30.0);

    /// <summary>
    /// 0.4 s is 12 ticks, the same as the minimum state time.
    /// </summary>
    public static readonly uint ReactionTicks = (uint)Math.Round(ReactionSeconds * 30.0);

    public static readonly uint MinStateTicks = (uint)Math.Round(MinStateSeconds * 30.0);
    /// <summary>
    /// 6 s is 180 ticks.
    /// </summary>
    public static readonly uint SearchTicks = (uint)Math.Round(SearchSeconds * 30.0);

    /// <summary>
    /// The state machine, including the guard on it: the minimum time in a state before it changes, which is what
    /// kills the flicker.
    /// </summary>
    public static Mind Next(Mind current, Percept p, Vector3 self, uint tick)
    {
        // Seen now, with a position to run to: hold or re-aim on that position, once having been seen for the
        // reaction time.
        if (p.SeenId is { } targetId && p.LastKnown is { } pos && (tick - p.SeenSince) >= ReactionTicks)
        {
            // This branch runs before the minimum-state guard, so a confirmed sighting takes over
            // at once, even from a state entered this tick.
            var eng = current as Engage;

            Mind next;
            if (eng is null || eng.TargetId != targetId)
            {
                // A new target, or no engagement yet, restarts the state clock and the band.
                next = new Engage(tick, targetId, pos, new Holding());
            }
            else if (eng.LastKnown != pos)
            {
                // The same target has moved: only the position changes, so Since and Band carry
                // over and the state clock is not reset.
                next = eng with { LastKnown = pos };
            }
            else
            {
                next = eng;
            }

            return next;

        }

        // Below this, hold what we have.
        if (tick - current.Since < MinStateTicks)
        {
            return current;
        }

        // Seen, but not yet for the reaction time, and not engaged: move toward where it was seen.
        if (p.SeenId is not null && p.LastKnown is { } re && current is not Engage)
        {
            // A sighting that is not yet confirmed outranks a heard noise, which is checked
            // further down.
            return Redirect(current, re, tick);
        }

        // Lost while engaged: keep going to where they were.
        if (current is Engage e && p.SeenId is null)
        {
            // Sight loss is checked before hearing, so a monster that was engaged always searches
            // first. With no position in the percept, it falls back to the engagement's last one.
            return new Search(tick, p.LastKnown ?? e.LastKnown, tick + SearchTicks);
        }

        // Heard now, not yet committed to something better: move toward it. Hearing never overrides an engagement.
        if (p.HeardAt is { } at && current is not Engage)
        {
            return Redirect(current, at, tick);
        }

        // Blocked: do not hold a goal it cannot serve. Newly set goals get the minimum state time through the same
        // tick stamp.
        if (p.Stuck && current is Investigate or Search)
        {
            // This comes after the seen and heard redirects, so a fresh cue re-aims the monster
            // rather than idling it.
            return new Idle(tick);
        }

        // Arrival is tested before the deadline, so reaching the spot on the final tick still
        // leads to a search. Deadlines use '>', so a state stays in force through its Until tick.
        return current switch
        {
            // Reached the place: keep looking, since what was heard has already gone.
            Investigate i when Horizontal(self, i.At) <= ArriveDistance
                => new Search(tick, i.At, tick + SearchTicks),

            // Ran out: stand back down.
            Investigate { Until: var u } when tick > u => new Idle(tick),

            // Searched long enough: stand back down.
            Search { Until: var u } when tick > u => new Idle(tick),

            Investigate or Search or Idle or Engage => current,
        };
    }

    /// <summary>
    /// Re-aims a state at a new point, or starts investigating it.
    /// </summary>
    static Mind Redirect(Mind current, Vector3 at, uint tick)
    {
        // Re-aiming an Investigate keeps its Since, so the minimum-state clock is not reset. Only
        // the goal and the deadline move.
        return current is Investigate inv
            ? inv with { At = at, Until = tick + InvestigateTicks }
            : new Investigate(tick, at, tick + InvestigateTicks);
    }

    /// <summary>
    /// The nearest sound heard that came from an enemy of ours, and where.
    /// </summary>
    public static Vector3? NearestHeard(
        IReadOnlyList<Noise> noises,
        Func<int, bool> isEnemy,
        Vector3 listener,
        float hearingFactor,
        IRaycaster ray
    )
    {
        Vector3? best = null;

        float bestDistance = float.MaxValue;

        for (int i = 0; i < noises.Count; i++)
        {
            Noise noise = noises[i];

            var d = Vector3.Distance(noise.Position, listener);

            // The distance test comes first and skips the raycast for any noise no closer than the
            // best so far. On a tie the earlier noise wins.
            if (d >= bestDistance || !isEnemy(noise.SourceId) || !SoundModel.Heard(noise, listener, hearingFactor, ray))
            {
                continue;
            }

            best = noise.Position;

            bestDistance = d;
        }

        return best;
    }

    /// <summary>
    /// Where this monster was last struck from by an enemy.
    /// </summary>
    public static Vector3? HurtFrom(IReadOnlyList<Hurt> hurts, int selfId, Func<int, bool> isEnemy)
    {
        Vector3? from = null;

        for (int i = 0; i < hurts.Count; i++)
        {
            // A later match overwrites an earlier one, so the last matching entry in the list
            // wins. With no match the result is null.
            if (hurts[i].VictimId == selfId && isEnemy(hurts[i].AttackerId))
            {
                from = hurts[i].From;
            }
        }

        return from;
    }

    /// <summary>
    /// Distance across the ground, ignoring height.
    /// </summary>
    public static float Horizontal(Vector3 a, Vector3 b)
    {
        // Y is dropped. For example, (0,5,0) to (3,0,4) gives 5.
        return new Vector2(a.X - b.X, a.Z - b.Z).Length();
    }
}

/// <summary>
/// Nothing to do.
/// </summary>
public sealed record Idle(uint Since) : Mind(Since);

/// <summary>
/// Ran toward a heard noise. Ends on arrival or at the deadline.
/// </summary>
public sealed record Investigate(uint Since, Vector3 At, uint Until) : Mind(Since);

/// <summary>
/// Saw something. <see cref="LastKnown"/> is continuously updated from the percept while the contact holds.
/// </summary>
public sealed record Engage(uint Since, int TargetId, Vector3 LastKnown, Band Band) : Mind(Since);

/// <summary>
/// Lost what was chased: look around the last place it was until the deadline.
/// </summary>
public sealed record Search(uint Since, Vector3 At, uint Until) : Mind(Since);

/// <summary>
/// How close this monster is to its target.
/// </summary>
public abstract record Band;

/// <summary>
/// Far enough away to close on.
/// </summary>
public sealed record Closing : Band;

/// <summary>
/// In strike range.
/// </summary>
public sealed record Holding : Band;

/// <summary>
/// Backing away from the target.
/// </summary>
public sealed record BackingOff : Band;
