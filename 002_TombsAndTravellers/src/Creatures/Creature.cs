/*
 * Holds a creature body's identity, definition and hit points, and reports each change in Hp
 * through HpChanged with a signed delta: negative from Damage, positive from Heal. The constructor
 * creates the Controller, whose TorchLit drives both the carried light and the shield rule. Until
 * Init runs, Hp is zero, so the creature counts as Dead.
 */
using System;
using Godot;
using TombsAndTravellers.Rules.Senses;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Creatures;

public partial class Creature : CharacterBody3D
{
    public int Id { get; private set; }
    public byte DefIndex { get; private set; }
    public CreatureDef Def { get; private set; } = Defs.Paladin;

    public int Hp { get; set; }
    public bool Dead => Hp <= 0;
    public Controller Controller { get; private set; }

    // The light a creature carries: its torch, one unit above its feet.
    public Light CarriedLight =>
        new(GodotVectors.ToNum(GlobalPosition + Vector3.Up), Light.TorchReach, Controller.TorchLit);

    public float Lit { get; set; }

    public event Action<Creature, int> HpChanged;

    public Creature()
    {
        Controller = new Controller(this);
    }

    public void Init(int id, CreatureDef def)
    {
        int index = Array.IndexOf(Defs.All, def);
        if (index < 0)
            throw new ArgumentException($"Creature def {def.Id} is not in Defs.All.", nameof(def));
        Id = id;
        Def = def;
        DefIndex = (byte)index;
        Hp = def.Hp;
    }

    public void Damage(int amount)
    {
        // Damage is capped at the remaining Hp: Hp 3 and amount 10 take 3, leave 0 and report -3.
        // Zero or negative amounts do nothing.
        int taken = Math.Min(Hp, amount);
        if (taken <= 0) return;
        Hp -= taken;
        HpChanged?.Invoke(this, -taken);
    }

    // A shield only helps while the torch is out, and only against blows
    // from in front.
    public int AfterShield(Vector3 attackerAt, int damage)
    {
        if (!Def.Traits.Contains(Defs.Shield) || Controller.TorchLit)
            return damage;
        Vector3 toAttacker = attackerAt - Position;
        Vector3 front = -GlobalBasis.Z;
        // Only the horizontal dot product counts, so an attacker exactly beside the creature gives
        // zero and gets no reduction.
        if (!(toAttacker.X * front.X + toAttacker.Z * front.Z > 0f))
            return damage;
        return Abilities.Shielded(damage);
    }

    // A dead creature stays dead.
    public void Heal(int amount)
    {
        if (Dead) return;
        int restored = Abilities.Healed(Hp, Def.Hp, amount) - Hp;
        if (restored <= 0) return;
        Hp += restored;
        HpChanged?.Invoke(this, restored);
    }
}
