using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using TombsAndTravellers.Net;
using TombsAndTravellers.Rules;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Senses;
using TombsAndTravellers.Rules.Sim;
using Noise = TombsAndTravellers.Rules.Senses.Noise;

namespace TombsAndTravellers.Creatures
{
	/// <summary>
	/// Runs the abilities of players and creatures alike: blows, holy bursts and arrows. It also enforces the
	/// cooldowns.
	/// </summary>
	public sealed class AbilityRunner
	{
		public event Action<Creature, Vector2>? HeroKnocked;

		private readonly Func<IEnumerable<Creature>> _creatures;
		private readonly Action<Message> _announce;
		private readonly History _history;
		private readonly List<Noise> _noises;
		private readonly List<Hurt> _hurts;

		private readonly Dictionary<(int Creature, string Ability), uint> _lastUsed = new();
		private readonly List<Arrow> _arrows = new();
		private int _nextArrowId;

		public AbilityRunner(Func<IEnumerable<Creature>> creatures, Action<Message> announce, History history,
			List<Noise> noises, List<Hurt> hurts)
		{
			_creatures = creatures;
			_announce = announce;
			_history = history;
			_noises = noises;
			_hurts = hurts;
		}

		/// <summary>When each of a creature's abilities last went off.</summary>
		public CooldownMark[] MarksOf(int creatureId) => _lastUsed
			.Where(entry => entry.Key.Creature == creatureId)
			.Select(entry => new CooldownMark(Abilities.Get(entry.Key.Ability), entry.Value))
			.ToArray();

		/// <summary>
		/// How far back an attack looks at the world, in ticks. A claimed view delay is clamped to it, so a client
		/// cannot reach any further back.
		/// </summary>
		private const float MaxRewindTicks = 14f;

		/// <summary>The extra reach a claimed swing is allowed over the blow's own range.</summary>
		private const float ClaimToleranceMetres = 0.5f;

		/// <summary>Tries to run an ability; returns false if the user is dead, the ability is not ready, or nothing went off.</summary>
		public bool TryUse(Creature user, string id, InputCommand cmd)
		{
			if (user.Dead)
			{
				return false;
			}
			var def = Abilities.Get(id);
			bool known = _lastUsed.TryGetValue((user.Id, id), out uint last);
			if (!Abilities.IsReady(def, known ? last : null, cmd.Tick))
			{
				return false;
			}

			// An ability of any other kind makes this switch throw.
			bool fired = def switch
			{
				HolyBurst burst => Burst(user, burst),
				Blow blow => Swing(user, blow, cmd),
				Bow bow => Fire(user, bow, cmd),
			};
			if (!fired)
			{
				return false;
			}

			// The cooldown starts only once something went off.
			_lastUsed[(user.Id, id)] = cmd.Tick;
			_announce(new AbilityUsed(user.Id, user.DefIndex, cmd.Aim, def, cmd.Tick));
			return true;
		}

		public void StepArrows(PhysicsDirectSpaceState3D space, uint tick)
		{
			// Walks backwards so RemoveAt does not skip the arrow that slides into the freed slot.
			for (int i = _arrows.Count - 1; i >= 0; i--)
			{
				var arrow = _arrows[i];
				// Step returns null while the arrow is still flying; only a stopped arrow is
				// removed and announced.
				if (arrow.Step(space, tick) is not System.Numerics.Vector3 at)
				{
					continue;
				}
				_arrows.RemoveAt(i);
				_announce(new ArrowEnded(arrow.Id, tick, at));
				_noises.Add(new Noise(at, SoundModel.ArrowImpact, arrow.ShooterId));
				if (arrow.Victim is { } victim)
				{
					_hurts.Add(new Hurt(victim.Id, arrow.From, arrow.ShooterId));
				}
			}
		}

		/// <summary>
		/// Returns false when the fan yields no arrows, so no cooldown is spent on a shot that
		/// never left.
		/// </summary>
		private bool Fire(Creature user, Bow def, InputCommand cmd)
		{
			var from = user.Position.ToNum();
			var arrows = Ballistics.Fan(def.Arrows, from, cmd.Aim);
			foreach (var velocity in arrows)
			{
				var arrow = new Arrow(++_nextArrowId, user.Id, user.GetRid(), user.Def.Team, def.Damage,
					Ballistics.Muzzle(from), velocity, cmd.Tick);
				_arrows.Add(arrow);
				_announce(new ArrowFired(arrow.Id, user.Id, cmd.Tick, arrow.From, velocity));
			}
			return arrows.Length > 0;
		}

		private bool Burst(Creature user, HolyBurst def)
		{
			// Snapshots the creatures in range before any of them is damaged or healed.
			foreach (var creature in _creatures().Where(c => c.Position.DistanceTo(user.Position) <= def.Range).ToList())
			{
				// Undead are checked first, so an undead ally is harmed, not healed. The user is
				// within range of itself and is healed too.
				if (creature.Def.Traits.Contains(Defs.Undead))
				{
					creature.Damage(def.Damage);
					_hurts.Add(new Hurt(creature.Id, user.Position.ToNum(), user.Id));
				}
				else if (creature.Def.Team == user.Def.Team)
				{
					creature.Heal(def.Damage);
				}
			}
			return true;
		}

		private bool Swing(Creature user, Blow def, InputCommand cmd)
		{
			var facing = Facing(user, cmd.Aim);
			var targets = _creatures().Where(c => !c.Dead && c.Def.Team != user.Def.Team).ToList();
			foreach (var target in targets)
			{
				if (def.Hits(OffsetTo(user, target, cmd.Tick, cmd.ViewDelay).ToNum(), new System.Numerics.Vector2(facing.X, facing.Z)))
				{
					Strike(user, def, target, facing);
				}
			}
			// A swing makes noise and spends its cooldown even when it hits nothing.
			_noises.Add(new Noise(user.Position.ToNum(), SoundModel.Blow, user.Id));
			return true;
		}

		/// <summary>
		/// Settles a swing the client worked out for itself: the targets it named and how far back it looked. The host
		/// re-runs the range and the arc over its own history, so a client gets no more rewind than the rule allows.
		/// </summary>
		public bool Claim(Creature user, BlowClaim claim)
		{
			if (user.Dead || claim.Ability is not Blow given)
			{
				return false;
			}
			bool torch = user.Controller.TorchLit;
			// Only a blow this creature could use right now, given its torch, is accepted.
			if (given.Id != Abilities.Primary(user.Def, enemyNear: true, torch)
				&& given.Id != Abilities.Primary(user.Def, enemyNear: false, torch)
				&& given.Id != Abilities.Secondary(user.Def, torch))
			{
				return false;
			}
			bool known = _lastUsed.TryGetValue((user.Id, given.Id), out uint last);
			if (!Abilities.IsReady(given, known ? last : null, claim.Tick))
			{
				return false;
			}

			var facing = Facing(user, claim.Aim);
			// The wider range only serves the hit test; Strike still gets the unmodified blow. A 2
			// m blow is checked at 2.5 m.
			var definition = given with { Range = given.Range + ClaimToleranceMetres };
			// Distinct stops a client from naming one target twice to strike it twice.
			foreach (var id in claim.Targets.Distinct())
			{
				var target = _creatures().FirstOrDefault(c => c.Id == id);
				if (target is null || target.Dead || target.Def.Team == user.Def.Team)
				{
					continue;
				}
				if (definition.Hits(OffsetTo(user, target, claim.Tick, claim.ViewDelay).ToNum(), new System.Numerics.Vector2(facing.X, facing.Z)))
				{
					Strike(user, given, target, facing);
				}
			}
			_noises.Add(new Noise(user.Position.ToNum(), SoundModel.Blow, user.Id));
			// The cooldown is spent even when no named target was hit.
			_lastUsed[(user.Id, given.Id)] = claim.Tick;
			_announce(new AbilityUsed(user.Id, user.DefIndex, claim.Aim, given, claim.Tick));
			return true;
		}

		/// <summary>Whether an enemy is near the creature, judged against the world as it is now.</summary>
		internal bool EnemyNear(Creature c) => Abilities.EnemyNear(
			c.Position.ToNum(), c.Def.Team,
			_creatures().Select(o => (o.Position.ToNum(), o.Def.Team, o.Dead)));

		private static Vector3 Facing(Creature user, System.Numerics.Vector3 aim)
		{
			var toward = new Vector3(aim.X - user.Position.X, 0f, aim.Z - user.Position.Z);
			// A non-finite aim, or one on the user's own spot, falls back to the body's forward
			// direction.
			if (!toward.IsFinite() || toward.LengthSquared() < 1e-6f)
			{
				toward = -user.GlobalBasis.Z;
				toward.Y = 0f;
			}
			return toward.Normalized();
		}

		/// <summary>The offset from the attacker to where the target stood as the attacker saw it, or to where it stands now when the history has no record.</summary>
		private Vector3 OffsetTo(Creature user, Creature target, uint tick, float viewDelay)
			=> (_history.At(target.Id, tick - Math.Clamp(viewDelay, 0f, MaxRewindTicks)) ?? target.Position)
				- user.Position;

		/// <summary>Deals the blow through the target's shield and pushes the target away from the attacker.</summary>
		private void Strike(Creature user, Blow def, Creature target, Vector3 facing)
		{
			target.Damage(target.AfterShield(user.Position, def.Damage));
			_hurts.Add(new Hurt(target.Id, user.Position.ToNum(), user.Id));

			if (def.Push <= 0f)
			{
				return;
			}
			// The push direction uses current positions, not the rewound ones the hit test used.
			var away = target.Position - user.Position;
			away.Y = 0f;
			away = away.LengthSquared() > 1e-6f ? away.Normalized() : facing;
			// Heavier targets move less: a push of 6 on mass 2 gives 3.
			var push = new Vector2(away.X, away.Z) * def.Push / target.Def.Mass;
			target.Controller.Knockback(push);
			if (target.Def.Team == Team.Heroes)
			{
				HeroKnocked?.Invoke(target, push);
			}
		}
	}

	/// <summary>One arrow in the air, following a ballistic path from where it left the bow.</summary>
	public sealed class Arrow
	{
		public const int MaxLifetimeTicks = 90;

		private const uint WorldAndCreatures = 1;

		private readonly Rid _shooter;
		private readonly Team _team;
		private readonly int _damage;

		public Arrow(int id, int shooterId, Rid shooterBody, Team team, int damage,
			System.Numerics.Vector3 from, System.Numerics.Vector3 velocity, uint fireTick)
		{
			_shooter = shooterBody;
			_team = team;
			_damage = damage;
			Id = id;
			ShooterId = shooterId;
			FireTick = fireTick;
			From = from;
			Velocity = velocity;
		}

		/// <summary>The creature who loosed it.</summary>
		public int ShooterId { get; }

		public int Id { get; }
		public uint FireTick { get; }
		public System.Numerics.Vector3 From { get; }
		public System.Numerics.Vector3 Velocity { get; }

		/// <summary>The creature it hit, if any; <see cref="AbilityRunner.StepArrows"/> turns that into a <see cref="Hurt"/>.</summary>
		public Creature? Victim { get; private set; }

		private Vector3 At(uint tick)
		{
			// Ticks become seconds at 30 per tick-second: 15 ticks after firing is 0.5 s of
			// flight.
			var p = Ballistics.PositionAt(From, Velocity, Ballistics.ArrowGravity, (tick - FireTick) * Controller.TickDelta);
			return new Vector3(p.X, p.Y, p.Z);
		}

		/// <summary>Advances one tick; returns where it landed once it has stopped.</summary>
		public System.Numerics.Vector3? Step(PhysicsDirectSpaceState3D space, uint tick)
		{
			// Covers the path since the previous tick, never starting before the firing tick.
			var from = At(Math.Max(FireTick, tick - 1));
			var to = At(tick);
			var skip = new Godot.Collections.Array<Rid> { _shooter };

			while (true)
			{
				var hit = space.IntersectRay(PhysicsRayQueryParameters3D.Create(from, to, WorldAndCreatures, skip));
				if (hit.Count == 0)
				{
					// Ninety ticks at 1/30 s each is three seconds; past that, an arrow that hit
					// nothing stops where it is.
					return tick - FireTick >= MaxLifetimeTicks ? to.ToNum() : null;
				}
				// A dead or same-team creature is added to the skip list and the ray is cast
				// again, so arrows pass through allies and corpses.
				if (hit["collider"].AsGodotObject() is Creature creature)
				{
					if (!creature.Dead && creature.Def.Team != _team)
					{
						creature.Damage(creature.AfterShield(new Vector3(From.X, From.Y, From.Z), _damage));
						Victim = creature;
					}
					else
					{
						skip.Add(creature.GetRid());
						continue;
					}
				}
				return hit["position"].AsVector3().ToNum();
			}
		}
	}
}
