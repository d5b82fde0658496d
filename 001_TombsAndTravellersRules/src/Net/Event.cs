/*
 * Defines Event subtypes as records; each passes a creature id and definition index to the Event
 * base, adding position, amount, aim or tick data per kind.
 */
using System.Numerics;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Rules.Net
{
    public sealed record Damaged(int CreatureId, byte DefIndex, Vector3 At, int Amount)
        : Event(CreatureId, DefIndex);
    public sealed record Healed(int CreatureId, byte DefIndex, Vector3 At, int Amount)
        : Event(CreatureId, DefIndex);
    public sealed record Died(int CreatureId, byte DefIndex, Vector3 At, int Amount)
        : Event(CreatureId, DefIndex);
    public sealed record AbilityUsed(int CreatureId, byte DefIndex, Vector3 Aim,
        AbilityDef Ability, uint Tick)
        : Event(CreatureId, DefIndex);
    /// <summary>
    /// Not tied to a creature, so zero fills both base fields.
    /// </summary>
    public sealed record NoiseMark(Vector3 At) : Event(0, 0);
    public sealed record Reveal(int[] Added) : Event(0, 0);
}
