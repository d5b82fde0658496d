/*
 * Turns each Message record into a byte packet and back, with a leading tag byte that selects the
 * layout that follows. Encode writes the tag, then passes the payload to a per-message writer over
 * a BinaryWriter. Decode reads the tag through the Reader ref struct, dispatches to the matching
 * reader, and rejects the packet if any byte is left over. Each Write helper has a Read twin that
 * must consume fields in the same order, because nothing in the stream names a field. Counts are
 * read before their items and checked with Reader.Need against the bytes actually present, so a
 * forged count fails before an array is sized.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Numerics;
using System.Text;
using TombsAndTravellers.Rules.Run;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// The bytes that actually cross the network. Hand-rolled, little-endian,
/// explicit tags. Nothing here touches another machine's struct layout or
/// padding, so a build on one machine talks to a build on another.
///
/// Decoding is strict: a packet that is not exactly what its tag says is thrown
/// away, never guessed at. Lengths are checked before anything is allocated, so
/// no packet size is wielded as an attack.
/// </summary>
public static class Codec
{
    /// <summary>Longest string a packet may carry.</summary>
    public const int MaxStringBytes = 512;

    /// <summary>
    /// Wire numbers for the event kinds, written just after TagEvent. All but EventReveal share the
    /// WriteCommon layout, and EventAbilityUsed alone adds a trailing tick.
    /// </summary>
    private const byte EventSpawned = 1;
    private const byte EventDespawned = 2;
    private const byte EventDamaged = 3;
    private const byte EventHealed = 4;
    private const byte EventDied = 5;
    private const byte EventAbilityUsed = 6;
    private const byte EventNoiseMark = 7;
    private const byte EventReveal = 8;

    // v2: Welcome carries the run id; v3: the roster handshake and progress.
    // Refusal reasons that reorder an existing case are also a version change —
    // appending a case is free.
    public const ushort Version = 3;

    /// <summary>
    /// Tag bytes, one per message kind, each written as the first byte of a packet. Encode and
    /// Decode must map the same number to the same kind, and the byte overload of IsReliable
    /// depends on TagSnapshot and TagMove keeping their values.
    /// </summary>
    private const byte TagHello = 1;
    private const byte TagWelcome = 2;
    private const byte TagSnapshot = 4;
    private const byte TagEvent = 5;
    private const byte TagArrowFired = 6;
    private const byte TagArrowEnded = 7;
    private const byte TagLeave = 8;
    private const byte TagSpectate = 9;
    private const byte TagRunEnded = 10;
    private const byte TagRefused = 11;
    private const byte TagMove = 12;
    private const byte TagBlowClaim = 13;
    private const byte TagKnocked = 14;
    private const byte TagCorrected = 15;
    private const byte TagStartRun = 16;
    private const byte TagRunStarted = 17;
    private const byte TagRoster = 18;
    private const byte TagProgress = 19;
    private const byte TagHostInfo = 20;

    /// <summary>
    /// Bytes per hero in RunEnded: creature id 4, def index 1, outcome 1, xp 4, matching the loop
    /// in WriteRunEnded.
    /// </summary>
    private const int HeroResultSize = 10;
    /// <summary>
    /// Bytes per creature as WriteCreature lays them out: id, def index, position, velocity, yaw,
    /// hp, flags, knock, lit, 45 in total. ReadSnapshot multiplies the count by this, so 100
    /// creatures require 4500 bytes to be present before the array is made. Changing a creature
    /// field means changing this sum.
    /// </summary>
    private const int CreatureSize = 4 + 1 + 12 + 12 + 4 + 2 + 1 + 8 + 1;

    /// <summary>
    /// Only the six low bits are accepted as move flags. A flags byte of 0x40 still has a bit set
    /// after masking with ~0x3F, so the move is rejected.
    /// </summary>
    private const byte KnownMoveFlags = 0x3F;

    /// <summary>
    /// Only the four low button bits are accepted, checked the same way in ReadHeroMove.
    /// </summary>
    private const byte KnownButtons = 0x0F;

    /// <summary>
    /// Whether a message must be delivered rather than dropped. A lost
    /// geometry packet is wrong once and the next one arrives anyway; a lost
    /// instruction is never repaired. An unrecognised kind is refused.
    /// </summary>
    public static bool IsReliable(Message m) => m switch
    {
        Move or Snapshot => false,
        Hello or Welcome or Event or ArrowFired or ArrowEnded or Leave or Spectate or RunEnded or Refused
         or BlowClaim or Knocked or Corrected or StartRun or RunStarted or Roster or Progress or HostInfo => true,
    };

    /// <summary>Same, read off the tag byte before full decode — what routing calls.</summary>
    public static bool IsReliable(ReadOnlySpan<byte> packet)
    {
        // An empty packet has no tag and so counts as reliable. Only a first byte equal to
        // TagSnapshot or TagMove makes a packet unreliable, mirroring the Message overload.
        var unreliable = packet.Length >= 1 && packet[0] is TagSnapshot or TagMove;
        return !unreliable;
    }

    /// <summary>
    /// Writes one tag byte and then the payload of the same kind. A new message type needs an arm
    /// in both switches below and a reader in Decode. A type with no tag arm makes the switch
    /// expression throw, and one with no payload arm reaches the default case.
    /// </summary>
    public static byte[] Encode(Message message)
    {
        using var ms = new MemoryStream();
        // BinaryWriter writes numbers little-endian on every machine, which lets Reader's
        // BinaryPrimitives calls read them back. Its own string writer is never used; WriteString
        // adds a two-byte length instead.
        using var w = new BinaryWriter(ms, Encoding.UTF8);

        w.Write(message switch
        {
            Hello => TagHello,
            Welcome => TagWelcome,
            Snapshot => TagSnapshot,
            Event => TagEvent,
            ArrowFired => TagArrowFired,
            ArrowEnded => TagArrowEnded,
            Leave => TagLeave,
            Spectate => TagSpectate,
            RunEnded => TagRunEnded,
            Refused => TagRefused,
            Move => TagMove,
            BlowClaim => TagBlowClaim,
            Knocked => TagKnocked,
            Corrected => TagCorrected,
            StartRun => TagStartRun,
            RunStarted => TagRunStarted,
            Roster => TagRoster,
            Progress => TagProgress,
            HostInfo => TagHostInfo,
        });

        switch (message)
        {
            case Hello h: WriteHello(w, h); break;
            case Welcome wm: WriteWelcome(w, wm); break;
            // Move is the acknowledged snapshot tick followed by the hero's move, and TagMove in
            // Decode reads them back in that order.
            case Move pm:
                w.Write(pm.AckSnapshotTick);
                WriteHeroMove(w, pm.State);
                break;
            case BlowClaim bc: WriteBlowClaim(w, bc); break;
            case Knocked k: Put(w, k.Velocity); break;
            // Corrected carries a sequence byte and a full creature record, which ReadCreature
            // reads back.
            case Corrected c:
                w.Write(c.Seq);
                WriteCreature(w, c.State);
                break;
            // StartRun, RunStarted and Leave are the tag alone, so Decode fails them if any byte
            // follows.
            case StartRun: break;
            case RunStarted: break;
            case Roster rm: WriteRoster(w, rm); break;
            case Progress pm: w.Write(pm.Xp); break;
            case HostInfo hi: WriteString(w, hi.Code); break;
            case Snapshot s: WriteSnapshot(w, s); break;
            case Event e: WriteEvent(w, e); break;
            // Arrow layout is arrow id, shooter id, tick, origin, then velocity. ReadArrowFired
            // rejects non-finite vectors.
            case ArrowFired f:
                w.Write(f.ArrowId);
                w.Write(f.ShooterId);
                w.Write(f.Tick);
                Put(w, f.From);
                Put(w, f.Velocity);
                break;
            case ArrowEnded x:
                w.Write(x.ArrowId);
                w.Write(x.Tick);
                Put(w, x.Position);
                break;
            case Leave: break;
            case Spectate v: w.Write(v.CreatureId); break;
            case RunEnded re: WriteRunEnded(w, re); break;
            // Refusal reasons are written as fixed numbers 0 to 5, which Decode maps back. The
            // number of an existing reason must not change.
            case Refused r:
                w.Write(r.Reason switch
                {
                    Refusal.BadCharacter => (byte)0,
                    Refusal.LeftByChoice => (byte)1,
                    Refusal.Outdated => (byte)2,
                    Refusal.Full => (byte)3,
                    Refusal.Started => (byte)4,
                    Refusal.TakenOver => (byte)5,
                });
                break;
            default:
                throw new UnreachableException("No payload for " + message.GetType().Name + ".");
        }

        // ToArray copies the buffered bytes out before the using declarations dispose the writer
        // and stream.
        return ms.ToArray();
    }

    /// <summary>
    /// Layout is a run state byte, the hero count as two bytes, ten bytes per hero, then the run id
    /// and the receiving creature's id.
    /// </summary>
    private static void WriteRunEnded(BinaryWriter w, RunEnded m)
    {
        // The count travels in two bytes, so more than 65535 heroes cannot be represented.
        if (m.Heroes.Length > ushort.MaxValue)
            throw new ArgumentException("Too many heroes.");

        w.Write(m.State switch
        {
            RunState.Ended.Won => (byte)0,
            RunState.Ended.Lost => (byte)1,
            RunState.Ended.Abandoned => (byte)2,
        });
        w.Write((ushort)m.Heroes.Length);
        foreach (var h in m.Heroes)
        {
            w.Write(h.CreatureId);
            w.Write(h.DefIndex);
            w.Write(h.Outcome switch
            {
                HeroOutcome.Won => (byte)0,
                HeroOutcome.Lost => (byte)1,
                HeroOutcome.Fallen => (byte)2,
                HeroOutcome.LeftSafely => (byte)3,
                HeroOutcome.LeftByChoice => (byte)4,
            });
            w.Write(h.Xp);
        }
        w.Write(m.RunId);
        w.Write(m.YourCreatureId);
    }

    private static RunEnded ReadRunEnded(ref Reader r)
    {
        var state = r.Byte() switch
        {
            0 => (RunState.Ended)new RunState.Ended.Won(),
            1 => new RunState.Ended.Lost(),
            2 => new RunState.Ended.Abandoned(),
            _ => throw new InvalidDataException("Unknown run state."),
        };

        var count = r.U16();
        // Checks that count times ten bytes remain before allocating. A count of 65535 asks for
        // 655350 bytes, so a short packet fails here instead of sizing a large array.
        r.Need(count * HeroResultSize);
        var heroes = new HeroResult[count];
        for (var i = 0; i < count; i++)
        {
            var creatureId = r.I32();
            var defIndex = r.Byte();

            var outcome = r.Byte() switch
            {
                0 => (HeroOutcome)new HeroOutcome.Won(),
                1 => new HeroOutcome.Lost(),
                2 => new HeroOutcome.Fallen(),
                3 => new HeroOutcome.LeftSafely(),
                4 => new HeroOutcome.LeftByChoice(),
                _ => throw new InvalidDataException("Unknown hero outcome."),
            };

            // Arguments are evaluated left to right, so xp is read after the outcome byte, as it
            // was written.
            heroes[i] = new HeroResult(creatureId, defIndex, outcome, r.I32());
        }

        // The run id is read before the creature id because arguments evaluate in order, matching
        // WriteRunEnded.
        return new RunEnded(state, heroes, r.I64(), r.I32());
    }

    /// <summary>
    /// The version comes first so ReadHello can check it before trusting the string layout. The
    /// four strings follow in a fixed order.
    /// </summary>
    private static void WriteHello(BinaryWriter w, Hello m)
    {
        w.Write(m.Version);
        WriteString(w, m.Key);
        WriteString(w, m.Name);
        WriteString(w, m.Class);
        WriteString(w, m.HostKey);
    }

    /// <summary>
    /// The limit counts UTF-8 bytes, not characters. A 300-character string of two-byte characters
    /// is 600 bytes and is refused.
    /// </summary>
    private static void WriteString(BinaryWriter w, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length > MaxStringBytes) throw new ArgumentException("Text too long.");
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    private static string ReadString(ref Reader r)
    {
        var length = r.U16();
        // The limit is checked before Take, so it holds even when enough bytes are present.
        if (length > MaxStringBytes) throw new InvalidDataException("Text too long.");

        // The strict decoder throws on malformed bytes instead of substituting replacement
        // characters. That exception becomes the same InvalidDataException the rest of decoding
        // uses.
        try { return new UTF8Encoding(false, true).GetString(r.Take(length)); }
        catch (DecoderFallbackException) { throw new InvalidDataException("Text is not valid UTF-8."); }
    }

    /// <summary>
    /// Writes one count byte, then an id and a length-prefixed name for each entry.
    /// </summary>
    private static void WriteRoster(BinaryWriter w, Roster m)
    {
        if (m.Heroes.Length > byte.MaxValue) throw new ArgumentException("Too many heroes.");

        w.Write((byte)m.Heroes.Length);
        foreach (var (id, hero) in m.Heroes)
        {
            w.Write(id);
            WriteString(w, hero);
        }
    }

    private static Roster ReadRoster(ref Reader r)
    {
        // The count is a single byte, so at most 255 entries are allocated. Names vary in length,
        // so no total can be checked up front; each read checks its own bytes.
        var heroes = new RosterEntry[r.Byte()];
        for (var i = 0; i < heroes.Length; i++)
            heroes[i] = new RosterEntry(r.I32(), ReadString(ref r));
        return new Roster(heroes);
    }

    /// <summary>
    /// Layout is creature id, server tick, a two-byte torch count with four bytes per torch, a
    /// one-byte cooldown count with five bytes per cooldown, then the run id.
    /// </summary>
    private static void WriteWelcome(BinaryWriter w, Welcome m)
    {
        if (m.LitTorches.Length > ushort.MaxValue) throw new ArgumentException("Too many torches.");

        w.Write(m.YourCreatureId);
        w.Write(m.ServerTick);
        w.Write((ushort)m.LitTorches.Length);
        foreach (var id in m.LitTorches) w.Write(id);
        w.Write((byte)m.Cooldowns.Length);
        foreach (var (ability, expiry) in m.Cooldowns)
        {
            w.Write((byte)AbilityIndex(ability));
            w.Write(expiry);
        }
        w.Write(m.RunId);
    }

    /// <summary>
    /// The roster's slot order is the wire id. An ability that is not in the
    /// roster is refused before anything else can use it as an index.
    /// </summary>
    private static int AbilityIndex(AbilityDef ability)
    {
        // The lookup is by position in Abilities.All, so reordering that array changes every
        // ability's wire id.
        var index = Array.IndexOf(Abilities.All, ability);
        return index >= 0 ? index : throw new ArgumentException("Unknown ability.");
    }

    private static Welcome ReadWelcome(ref Reader r)
    {
        var yourId = r.I32();
        var serverTick = r.U32();

        var count = r.U16();
        // Each torch id takes four bytes, so at most 262140 bytes are asked for and the product
        // cannot overflow.
        r.Need(count * 4);
        var torches = new int[count];
        for (var i = 0; i < count; i++) torches[i] = r.I32();

        var cooldowns = new CooldownMark[r.Byte()];
        for (var i = 0; i < cooldowns.Length; i++)
        {
            // Each cooldown is an ability byte plus a four-byte expiry, checked together before
            // either is read.
            r.Need(1 + 4);
            var id = r.Byte();
            // An id past the end of the ability list is rejected before it indexes Abilities.All.
            if (id >= Abilities.All.Length) throw new InvalidDataException("Unknown ability.");
            cooldowns[i] = new CooldownMark(Abilities.All[id], r.U32());
        }

        return new Welcome(yourId, serverTick, torches, cooldowns, r.I64());
    }

    /// <summary>
    /// Fixed 59-byte layout: tick 4, seq 1, position 12, velocity 12, yaw 4, knock 8, flags 1,
    /// buttons 1, aim 12, view delay 4.
    /// </summary>
    private static void WriteHeroMove(BinaryWriter w, HeroMove m)
    {
        w.Write(m.Tick);
        w.Write(m.Seq);
        Put(w, m.Position);
        Put(w, m.Velocity);
        w.Write(m.Yaw);
        Put(w, m.Knock);
        w.Write((byte)m.Flags);
        w.Write((byte)m.Buttons);
        Put(w, m.Aim);
        w.Write(m.ViewDelay);
    }

    private static HeroMove ReadHeroMove(ref Reader r)
    {
        var tick = r.U32();
        var seq = r.Byte();
        // Position, velocity and knock are rejected as soon as they are read if they are not
        // finite. Yaw, delay, flags, buttons and aim are checked after every field is read.
        var position = Finite(r.V3());
        var velocity = Finite(r.V3());
        var yaw = r.F32();
        var knock = Finite(r.V2());
        var flags = r.Byte();
        var buttons = r.Byte();
        var aim = r.V3();
        var delay = r.F32();

        if (!float.IsFinite(yaw) || !float.IsFinite(delay))
            throw new InvalidDataException("Non-finite move.");
        if ((flags & ~KnownMoveFlags) != 0) throw new InvalidDataException("Unknown move flags.");
        if ((buttons & ~KnownButtons) != 0) throw new InvalidDataException("Unknown buttons.");
        // Aim components are tested only for infinity, unlike the vectors passed through Finite.
        if (float.IsInfinity(aim.X) || float.IsInfinity(aim.Y) || float.IsInfinity(aim.Z))
            throw new InvalidDataException("Bad aim.");

        return new HeroMove(tick, seq, position, velocity, yaw, knock,
            (MoveFlags)flags, (Buttons)buttons, aim, delay);
    }

    /// <summary>
    /// Layout is tick, ability byte, aim, view delay, a target count byte, then four bytes per
    /// target id.
    /// </summary>
    private static void WriteBlowClaim(BinaryWriter w, BlowClaim m)
    {
        if (m.Targets.Length > byte.MaxValue) throw new ArgumentException("Too many targets.");

        w.Write(m.Tick);
        w.Write((byte)AbilityIndex(m.Ability));
        Put(w, m.Aim);
        w.Write(m.ViewDelay);
        w.Write((byte)m.Targets.Length);
        foreach (var id in m.Targets) w.Write(id);
    }

    private static BlowClaim ReadBlowClaim(ref Reader r)
    {
        var tick = r.U32();
        var ability = r.Byte();
        var aim = r.V3();
        var delay = r.F32();
        var count = r.Byte();

        // The ability and the floats are validated before the target list is sized.
        if (ability >= Abilities.All.Length) throw new InvalidDataException("Unknown ability.");
        if (!float.IsFinite(delay) || float.IsInfinity(aim.X) || float.IsInfinity(aim.Y) || float.IsInfinity(aim.Z))
            throw new InvalidDataException("Bad claim.");

        // There are at most 255 targets, so this asks for up to 1020 bytes.
        r.Need(count * 4);
        var targets = new int[count];
        for (var i = 0; i < count; i++) targets[i] = r.I32();

        return new BlowClaim(tick, Abilities.All[ability], aim, delay, targets);
    }

    /// <summary>
    /// The field order here must match ReadCreature's argument order and the CreatureSize sum.
    /// </summary>
    private static void WriteCreature(BinaryWriter w, CreatureState c)
    {
        w.Write(c.Id);
        w.Write(c.DefIndex);
        Put(w, c.Position);
        Put(w, c.Velocity);
        w.Write(c.Yaw);
        w.Write(c.Hp);
        w.Write(c.Flags);
        Put(w, c.Knock);
        w.Write(c.Lit);
    }

    /// <summary>
    /// Fields are read in argument order, which is the order WriteCreature used.
    /// </summary>
    private static CreatureState ReadCreature(ref Reader r) => new(
        r.I32(), r.Byte(), r.V3(), r.V3(), r.F32(), r.I16(), r.Byte(), r.V2(), r.Byte());

    /// <summary>
    /// Layout is tick, acknowledged input tick, input slack, a two-byte creature count, then 45
    /// bytes per creature.
    /// </summary>
    private static void WriteSnapshot(BinaryWriter w, Snapshot m)
    {
        if (m.Creatures.Length > ushort.MaxValue) throw new ArgumentException("Too many creatures.");

        w.Write(m.Tick);
        w.Write(m.AckInputTick);
        w.Write(m.InputSlack);
        w.Write((ushort)m.Creatures.Length);
        foreach (var c in m.Creatures) WriteCreature(w, c);
    }

    /// <summary>
    /// The discard lets a switch expression choose the writer by event type. An event type with no
    /// arm makes the switch throw.
    /// </summary>
    private static void WriteEvent(BinaryWriter w, Event m)
    {
        _ = m switch
        {
            Spawned e => WriteCommon(w, e, EventSpawned, e.At, 0),
            Despawned e => WriteCommon(w, e, EventDespawned, e.At, 0),
            Damaged e => WriteCommon(w, e, EventDamaged, e.At, e.Amount),
            Healed e => WriteCommon(w, e, EventHealed, e.At, e.Amount),
            Died e => WriteCommon(w, e, EventDied, e.At, e.Amount),
            NoiseMark e => WriteCommon(w, e, EventNoiseMark, e.At, 0),
            AbilityUsed e => WriteCommon(w, e, EventAbilityUsed, e.Aim, AbilityIndex(e.Ability), e.Tick),
            Reveal reveal => WriteReveal(w, reveal),
        };
    }

    /// <summary>
    /// Shared event layout: kind, creature id, def index, a position, a four-byte value, and a tick
    /// only when one is passed. For AbilityUsed the position is the aim and the value is the
    /// ability's wire index. It returns true only so it can be a switch arm value.
    /// </summary>
    private static bool WriteCommon(BinaryWriter w, Event e, byte kind, Vector3 at, int value, uint? tick = null)
    {
        w.Write(kind);
        w.Write(e.CreatureId);
        w.Write(e.DefIndex);
        Put(w, at);
        w.Write(value);
        if (tick.HasValue) w.Write(tick.Value);
        return true;
    }

    /// <summary>
    /// Writes the kind byte, then a two-byte count of piece ids at four bytes each, with no
    /// creature fields.
    /// </summary>
    private static bool WriteReveal(BinaryWriter w, Reveal m)
    {
        if (m.Added.Length > ushort.MaxValue) throw new ArgumentException("Too many pieces.");

        w.Write(EventReveal);
        w.Write((ushort)m.Added.Length);
        foreach (var id in m.Added) w.Write(id);
        return true;
    }

    /// <summary>
    /// The first byte selects the reader. Each reader consumes exactly its own layout, so nothing
    /// should remain after the switch.
    /// </summary>
    public static Message Decode(ReadOnlySpan<byte> data)
    {
        var r = new Reader(data);
        Message decoded = r.Byte() switch
        {
            TagHello => ReadHello(ref r),
            TagWelcome => ReadWelcome(ref r),
            TagSnapshot => ReadSnapshot(ref r),
            TagEvent => ReadEvent(ref r),
            TagArrowFired => ReadArrowFired(ref r),
            TagArrowEnded => new ArrowEnded(r.I32(), r.U32(), Finite(r.V3())),
            TagLeave => new Leave(),
            TagSpectate => new Spectate(r.I32()),
            TagRunEnded => ReadRunEnded(ref r),
            TagMove => new Move(r.U32(), ReadHeroMove(ref r)),
            TagBlowClaim => ReadBlowClaim(ref r),
            TagKnocked => new Knocked(Finite(r.V2())),
            TagCorrected => new Corrected(r.Byte(), ReadCreature(ref r)),
            TagStartRun => new StartRun(),
            TagRunStarted => new RunStarted(),
            TagRoster => ReadRoster(ref r),
            TagProgress => new Progress(r.I32()),
            TagHostInfo => new HostInfo(ReadString(ref r)),
            TagRefused => new Refused(r.Byte() switch
            {
                0 => (Refusal)new Refusal.BadCharacter(),
                1 => new Refusal.LeftByChoice(),
                2 => new Refusal.Outdated(),
                3 => new Refusal.Full(),
                4 => new Refusal.Started(),
                5 => new Refusal.TakenOver(),
                _ => throw new InvalidDataException("Unknown refusal."),
            }),
            _ => throw new InvalidDataException("Unknown message tag."),
        };

        // Rejects extra bytes after a well-formed message. A Leave packet with one stray byte
        // fails here.
        if (r.Remaining != 0) throw new InvalidDataException("Trailing bytes.");
        return decoded;
    }

    private static Hello ReadHello(ref Reader r)
    {
        var version = r.U16();

        // Strings come after the version, and the version is checked before
        // their layout is believed. A client of another version gets its Hello
        // back with empty strings; the remainder is discarded rather than read.
        if (version != Version)
        {
            // Consuming the rest stops Decode's trailing-bytes check from rejecting the packet, so
            // the caller still sees the mismatched version.
            r.Take(r.Remaining);
            return new Hello(version, "", "", "", "");
        }

        return new Hello(version, ReadString(ref r), ReadString(ref r), ReadString(ref r), ReadString(ref r));
    }

    private static Snapshot ReadSnapshot(ref Reader r)
    {
        var tick = r.U32();
        var ack = r.U32();
        // The slack byte is read back as signed, so 0xFF becomes -1.
        var slack = (sbyte)r.Byte();

        var count = r.U16();
        // Before the array is sized, count times 45 bytes must remain.
        r.Need(count * CreatureSize);
        var list = new CreatureState[count];
        for (var i = 0; i < count; i++) list[i] = ReadCreature(ref r);

        return new Snapshot(tick, ack, slack, list);
    }

    private static Event ReadEvent(ref Reader r)
    {
        var kind = r.Byte();
        // Reveal has its own layout without the creature fields, so it branches off before those
        // are read.
        if (kind == EventReveal)
        {
            var count = r.U16();
            r.Need(count * 4);
            var pieces = new int[count];
            for (var i = 0; i < count; i++) pieces[i] = r.I32();
            return new Reveal(pieces);
        }

        var id = r.I32();
        var def = r.Byte();
        var at = r.V3();
        var value = r.I32();

        // Casting to uint turns a negative value into a huge one, e.g. -1 becomes 4294967295, so
        // one comparison rejects both negatives and indices past the roster. The tick is read only
        // for AbilityUsed, matching WriteCommon. NoiseMark keeps only its position; its id and def
        // bytes are read and dropped.
        return kind switch
        {
            EventSpawned => new Spawned(id, def, at),
            EventDespawned => new Despawned(id, def, at),
            EventDamaged => new Damaged(id, def, at, value),
            EventHealed => new Healed(id, def, at, value),
            EventDied => new Died(id, def, at, value),
            EventNoiseMark => new NoiseMark(at),
            EventAbilityUsed => (uint)value < Abilities.All.Length
                ? new AbilityUsed(id, def, at, Abilities.All[value], r.U32())
                : throw new InvalidDataException("Unknown ability."),
            _ => throw new InvalidDataException("Unknown event kind."),
        };
    }

    /// <summary>
    /// Reads arrow id, shooter id, tick, origin and velocity in the order ArrowFired was written.
    /// </summary>
    private static ArrowFired ReadArrowFired(ref Reader r) =>
        new(r.I32(), r.I32(), r.U32(), Finite(r.V3()), Finite(r.V3()));

    /// <summary>
    /// One sum tests every component, since any NaN or infinite component makes the sum non-finite.
    /// For example, (1, NaN, 2) sums to NaN and throws.
    /// </summary>
    private static Vector3 Finite(Vector3 v)
    {
        if (!float.IsFinite(v.X + v.Y + v.Z)) throw new InvalidDataException("Non-finite vector.");
        return v;
    }

    private static Vector2 Finite(Vector2 v)
    {
        if (!float.IsFinite(v.X + v.Y)) throw new InvalidDataException("Non-finite vector.");
        return v;
    }

    /// <summary>
    /// Components are written in X, Y order at four bytes each, matching Reader.V2.
    /// </summary>
    private static void Put(BinaryWriter w, Vector2 v)
    {
        w.Write(v.X);
        w.Write(v.Y);
    }

    private static void Put(BinaryWriter w, Vector3 v)
    {
        w.Write(v.X);
        w.Write(v.Y);
        w.Write(v.Z);
    }

    /// <summary>
    /// A cursor over the packet. Each read slices bytes off the front of _d, so Remaining is what
    /// the rest of the message may still use. Readers take it by ref so that they all advance one
    /// shared position.
    /// </summary>
    private ref struct Reader(ReadOnlySpan<byte> data)
    {
        private ReadOnlySpan<byte> _d = data;

        public readonly int Remaining => _d.Length;

        public void Need(int n)
        {
            // Checks without consuming anything. Readers call it with a count times an item size
            // to reject a short packet before allocating.
            if (n > _d.Length) throw new InvalidDataException("Truncated packet.");
        }

        public ReadOnlySpan<byte> Take(int n)
        {
            Need(n);
            var s = _d[..n];
            // Advancing the span is the only state change a read makes.
            _d = _d[n..];
            return s;
        }

        public byte Byte() => Take(1)[0];

        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

        public short I16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));

        public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

        public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));

        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

        public float F32() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

        /// <summary>
        /// Constructor arguments evaluate left to right, so the first float read becomes X.
        /// </summary>
        public Vector2 V2() => new(F32(), F32());

        public Vector3 V3() => new(F32(), F32(), F32());
    }
}
