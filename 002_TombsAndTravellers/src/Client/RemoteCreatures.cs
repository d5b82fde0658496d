using Godot;
using TombsAndTravellers.Creatures;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Senses;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Client;

public partial class RemoteCreatures : Node3D
{
	private static readonly Color OtherGrey = new(0.55f, 0.55f, 0.55f);
	private static readonly Color MonsterGrey = new(0.25f, 0.25f, 0.25f);

	private readonly Dictionary<int, Doll> _visuals = [];
	private readonly HashSet<int> _seen = [];
	private readonly List<int> _gone = [];

	// how far each new visual has faded in, from 0 (clear) to 1 (full strength)
	private readonly Dictionary<int, float> _opacity = [];

	// dolls whose last act was to fall, so are driven by their ragdoll
	// rather than by snapshots
	private readonly HashSet<int> _ragdolled = [];

	// dolls that left sight and are clearing away, with how long is left
	private readonly List<(int Id, Doll Doll, float Left)> _fadingOut = [];

	private readonly StandardMaterial3D _otherMaterial = new() { AlbedoColor = OtherGrey };
	private readonly StandardMaterial3D _monsterMaterial = new() { AlbedoColor = MonsterGrey };

	private readonly Dictionary<int, Ragdoll> _ragdolls = [];

	public const float FadeSeconds = 0.3f;

	/// <summary>Vertical speed beyond which a figure is posed as off the ground.</summary>
	private const float AirborneSpeedY = 1f;

	public Godot.StandardMaterial3D UnlitMaterial { get; } = new()
	{
		ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
	};

	private PackedScene _placeholder = null!;
	private PackedScene _goblin = null!;

	public SnapshotBuffer Snapshots { get; set; } = null!;
	public RenderClock Clock { get; set; } = null!;
	public Func<int?> OwnId { get; set; } = () => null;
	// the body whose eyes decide what is seen, which need not be the one
	// that is moved
	public Func<int?> EyeId { get; set; } = () => null;
	public Func<int, string> NameOf { get; set; } = _ => null!;

	/// <summary>The dolls showing on screen, keyed by who they are.</summary>
	public IReadOnlyDictionary<int, Doll> Visuals => _visuals;

	public bool Ragdolled(int id) => _ragdolled.Contains(id);

	/// <summary>The body lying where this one fell, if it has one.</summary>
	public Ragdoll RagdollOf(int id) => _ragdolls.GetValueOrDefault(id);

	public override void _Ready()
	{
		_placeholder = GD.Load<PackedScene>("res://Creatures/Placeholder.tscn");
		_goblin = GD.Load<PackedScene>("res://Creatures/Goblin.tscn");
	}

	public override void _Process(double delta)
	{
		if (!Snapshots.HasData) return;
		List<SampledCreature> sampled = Snapshots.Sample(Clock.Tick);
		(System.Numerics.Vector3 eyes, float range) = OwnEye(sampled);

		_seen.Clear();
		foreach (SampledCreature c in sampled)
		{
			if (c.Id == OwnId()) continue;
			if (_ragdolled.Contains(c.Id)) continue; // the body takes over
			_seen.Add(c.Id);

			var def = Defs.All[c.DefIndex];
			bool falling = ((CreatureFlags)c.Flags & CreatureFlags.Dead) != 0;
			if (!_visuals.TryGetValue(c.Id, out Doll? v))
			{
				// a creature that drew back from the light and came again is
				// the same figure still, so it reappears rather than being
				// formed new behind where it stood a moment ago
				int fading = _fadingOut.FindIndex(f => f.Id == c.Id);
				if (fading >= 0)
				{
					v = _visuals[c.Id] = _fadingOut[fading].Doll;
					// The time left to fade out turns back into how far it had faded in: 0.15 s
					// left of 0.3 gives 0.5, the strength it was showing, so it does not jump.
					_opacity[c.Id] = _fadingOut[fading].Left / FadeSeconds;
					_fadingOut.RemoveAt(fading);
					v.Resume();
				}
				else
				{
					v = MakeVisual(def);
					// one that is already down begins there, with nothing left
					// of its feet
					if (falling)
					{
						// one that was still carrying itself along went the way
						// it was going; one that stood still drops beneath its
						// own feet
						if (StillMoving(c)) Topple(c, v);
						else Lie(c, v);
						continue;
					}
					_visuals[c.Id] = v;
					// It starts clear, and the step below gives it its first strength in this same
					// frame.
					_opacity[c.Id] = 0;
				}
			}
			if (falling)
			{
				Topple(c, v);
				continue;
			}
			// At 60 frames a second each step adds about 0.056, so a fade-in takes about 18
			// frames.
			if (_opacity[c.Id] < 1f)
			{
				_opacity[c.Id] = Math.Min(1f, _opacity[c.Id] + (float)delta / FadeSeconds);
				v.Transparency = 1f - _opacity[c.Id];
			}

			v.Position = new Vector3(c.Position.X, c.Position.Y, c.Position.Z);
			v.Rotation = new Vector3(0, c.Yaw, 0);
			bool leaping = ((CreatureFlags)c.Flags & CreatureFlags.Leaping) != 0;
			// rising or falling shows in the pose first, so a leap still
			// stands them upright however fast they rise
			v.Animate(new Vector3(c.Velocity.X, c.Velocity.Y, c.Velocity.Z),
				c.Yaw, leaping || Math.Abs(c.Velocity.Y) > AirborneSpeedY,
				leaping, ((CreatureFlags)c.Flags & CreatureFlags.Kneeling) != 0, def.QuietSpeed);

			// seen in the dark but not behind the light, and still near enough
			// for its own senses to have answered: a plain figure takes vivid
			// white in place of its own colours, so the darkness stays uniform
			// about it and the distance hides how detailed it is
			bool seen = Perception.InDark(c.Lit) && (c.Position - eyes).Length() <= range;
			v.MaterialOverride = seen ? UnlitMaterial
				: def.Team == Team.Monsters ? _monsterMaterial
				: _otherMaterial;

			Feedback.Tag(v, def, c.Hp, ((CreatureFlags)c.Flags & CreatureFlags.Investigating) != 0, NameOf(c.Id));
			Feedback.ShowTorch(v, ((CreatureFlags)c.Flags & CreatureFlags.TorchLit) != 0);
		}

		_gone.Clear();
		// Collected first, because removing from the dictionary while walking its keys would
		// throw.
		foreach (int id in _visuals.Keys)
			if (!_seen.Contains(id)) _gone.Add(id);
		foreach (int id in _gone)
		{
			Doll doll = _visuals[id];
			if (_opacity[id] <= 0)
			{
				// seen for no more than a glimpse, so there is nothing to fade
				doll.QueueFree();
			}
			else
			{
				doll.Freeze();
				// The time left to clear matches how far the fade-in got. At strength 0.5 it is
				// 0.15 s, so the fade carries on from the transparency it already had.
				_fadingOut.Add((id, doll, _opacity[id] * FadeSeconds));
			}
			_visuals.Remove(id);
			_opacity.Remove(id);
		}

		// Walked backwards so that removing an entry does not skip the next one.
		for (int i = _fadingOut.Count - 1; i >= 0; i--)
		{
			(int id, Doll d, float left) = _fadingOut[i];
			left -= (float)delta;
			if (left <= 0)
			{
				d.QueueFree();
				_fadingOut.RemoveAt(i);
			}
			else
			{
				d.Transparency = 1f - left / FadeSeconds;
				_fadingOut[i] = (id, d, left);
			}
		}
	}

	/// <summary>
	/// Gives a figure that fell a body of its own, which is thrown the way it
	/// was going.
	/// </summary>
	private void Topple(SampledCreature c, Doll v)
	{
		// Taken out of the visuals so the gone pass below never frees the doll that the body now
		// uses.
		_visuals.Remove(c.Id); _opacity.Remove(c.Id);
		Retire(c, v);
		Ragdoll body = Ragdoll.Throw(v,
			new Transform3D(Basis.FromEuler(new Vector3(0, c.Yaw, 0)),
				new Vector3(c.Position.X, c.Position.Y, c.Position.Z)),
			new Vector3(c.Velocity.X, c.Velocity.Y, c.Velocity.Z));
		Adopt(c.Id, body);
		// Without this the body would be interpolated from its previous transform into the one
		// just set.
		body.ResetPhysicsInterpolation();
	}

	/// <summary>Whether a fall came upon one already moving, so it keels over
	/// rather than dropping.</summary>
	private static bool StillMoving(SampledCreature c) =>
		c.Knock != default || c.Velocity.X * c.Velocity.X + c.Velocity.Z * c.Velocity.Z > 0.01f;

	/// <summary>How far beneath where it stood a body that was already down
	/// is laid.</summary>
	private const float CorpseDrop = 0.7f;

	/// <summary>Gives a figure that was already down a body of its own where
	/// it stood, without the throw a living one takes over.</summary>
	private void Lie(SampledCreature c, Doll v)
	{
		Retire(c, v);
		// Turned a quarter turn about X to lie flat, and lowered by CorpseDrop.
		Ragdoll body = Ragdoll.Lie(v, new Transform3D(Basis.FromEuler(new Vector3(Mathf.Pi / 2, c.Yaw, 0)),
			new Vector3(c.Position.X, c.Position.Y - CorpseDrop, c.Position.Z)));
		Adopt(c.Id, body);
		body.ResetPhysicsInterpolation();
	}

	private void Adopt(int id, Ragdoll body)
	{
		_ragdolls[id] = body;
		// Once the body leaves the tree, RagdollOf gives the default for this id again.
		body.TreeExited += () => _ragdolls.Remove(id);
		AddChild(body);
	}

	private void Retire(SampledCreature c, Doll v)
	{
		// Once marked, later snapshots of this id are skipped, so it never gets a fresh figure.
		_ragdolled.Add(c.Id);
		v.GetNodeOrNull("Tag")?.QueueFree();
		Feedback.ShowTorch(v, false);
		// A figure caught partway through a fade is shown at full strength as a body.
		v.Transparency = 0f;
		v.Freeze();
		if (v.GetParent() != null) RemoveChild(v);
	}

	/// <summary>Where the eyes are and how far those of this body reach.</summary>
	private (System.Numerics.Vector3 Eyes, float Range) OwnEye(List<SampledCreature> sampled)
	{
		foreach (SampledCreature c in sampled)
			if (c.Id == EyeId())
				return (Perception.EyeAt(c.Position), Defs.All[c.DefIndex].DarkvisionRange);
		// With no eye body the range is -1, which no distance meets, so nothing takes the unlit
		// look.
		return (default, -1f);
	}

	/// <summary>
	/// Gives a creature its own figure, which is the modelled one where it has
	/// one and the cruder build otherwise.
	/// </summary>
	private Doll MakeVisual(CreatureDef def)
	{
		// Only goblin_archer has a modelled scene.
		PackedScene scene = def.Id == Defs.GoblinArcher.Id ? _goblin : _placeholder;
		var doll = scene.Instantiate<Doll>();
		doll.PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;
		doll.MaterialOverride = def.Team == Team.Monsters ? _monsterMaterial : _otherMaterial;
		AddChild(doll);
		return doll;
	}
}
