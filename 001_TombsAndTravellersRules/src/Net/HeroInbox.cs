using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// The state the host keeps for one hero's body under client control.
///
/// Clients run their heroes on their own: no reconciliation, no waiting on the
/// host to agree. So both ends keep a heroBody-scale move log, and everything
/// uproar comes out of keeping those two logs the same. None did before.
///
/// A receiving hero reacted to a move on arrival and forgot it. So the next
/// one measured movement from wherever the last one stopped rather than from
/// where it had been: one keypress's motion was paid for several times over,
/// and survived only when the server's rounding stood in over for it. The host
/// looked up each arrival against a moving present and worked out how early
/// that made it, which for an arrival from a recentre isn't lateness at all
/// but an instant that had come around twice, so it took a second anchor too.
/// And the client caught up on one box's timer: so many ticks an arrival, at
/// whatever rate each particular machine's interval fires.
///
/// What these share is keeping a history at all, of their own and of the
/// other's, and neither has one.
/// </summary>
public sealed class HeroInbox
{
    /// <summary>Enough of what a packet lost to fly again: one copy keeps all history at a wall's worth.</summary>
    public const int HoldTicks = 4;

    public const float KnockAllowanceSeconds = 1f;

    /// <summary>The anchor the host judges probes against: the newest move it has had sent to it.</summary>
    uint _newestTick;

    /// <summary>
    /// Arrivals are keyed to the host's tick of them, which the host adds and
    /// each slower box skips by the tick: the move itself says which ones it
    /// has already caught up with, so neither the host nor this box keeps a
    /// clock of its own.
    /// </summary>
    HeroMove? _fresh;

    /// <summary>When the last leg was accepted, by the move's host tick.</summary>
    uint _acceptedAt;

    /// <summary>
    /// Clicks that have begun since the host last ran this hero. Ticks only
    /// when a hero's own does, so a click can land between hers and need
    /// running on the next rather than on a deck nothing has changed.
    /// </summary>
    Buttons _pending;
    /// <summary>
    /// Set by the first received move; until then Receive has no newest tick to compare against.
    /// </summary>
    bool _any;

    /// <summary>
    /// How hard it has been bumped lately, by its own move's time.
    /// Reacted to arrivals left this as the last of them said: each
    /// report's residual was measured against one blow and the next answered only to
    /// the same, so a wall kept working away in tiny slices between one
    /// arrival and the next, each inside its allowance,
    /// and the hero walking away at the ordinary rate.
    /// </summary>
    float _knockSpeed;
    uint _knockTick;

    public float Allowance(uint serverTick)
    {
        // The unchecked cast turns the uint gap into a signed count. A knock tick just before a
        // wrap still reads as a few ticks, and a tick earlier than the knock reads negative and
        // keeps the full allowance.
        int missed = unchecked((int)(serverTick - _knockTick));
        if (_knockSpeed <= 0f || missed <= KnockHoldTicks) return _knockSpeed;
        // Past the hold, the allowance decays by 0.85 per tick. Thirty-two ticks after a knock of
        // 10 it is 10 × 0.85² ≈ 7.2.
        return _knockSpeed * MathF.Pow(0.85f, missed - KnockHoldTicks);
    }

    /// <summary>
    /// Left well inside the hero's knock expiry, so a ledge it slid off backing
    /// up stops it rather than already having expired.
    /// </summary>
    static readonly int KnockHoldTicks = 30;

    public void Knocked(float speed, uint serverTick)
    {
        // Keeps the larger of what is left of the old knock and the new one, so a weak bump never
        // cuts a strong one short. The hold then restarts from this tick.
        _knockSpeed = MathF.Max(Allowance(serverTick), speed);
        _knockTick = serverTick;
    }

    /// <summary>What was sent, and what the host last agreed to run.</summary>
    public HeroMove Last { get; private set; }

    /// <summary>The number the next move in either direction uses.</summary>
    public byte Seq { get; private set; }

    /// <summary>
    /// Whether the host has taken this hero onto its own body yet: the first
    /// accepted move does it, and <see cref="Stop"/> or a reset takes it off.
    /// </summary>
    public bool Following { get; private set; }

    /// <summary>The arrival the acceptance being acted on started at: the sender measures the latency from this.</summary>
    public uint AckTick { get; private set; }

    /// <summary>Where that acceptance's leg stands: the sender's half of this box's history.</summary>
    public sbyte Slack { get; private set; }

    /// <summary>
    /// _acceptedAt and _knockTick are left alone. With Following false and a zero knock speed,
    /// neither matters until the next Accept or Knocked.
    /// </summary>
    public void Reset(HeroMove hostState)
    {
        Last = hostState;
        Seq = 0;
        Following = false;
        AckTick = 0;
        Slack = 0;
        _any = false;
        _newestTick = 0;
        _fresh = null;
        _knockSpeed = 0;
        _pending = Buttons.None;
    }

    /// <summary>Keeps the walls in the body until the host has sent it anywhere first.</summary>
    public void Rebase(HeroMove hostState)
    {
        // Only before any move is accepted. Once following, the host's state never replaces Last
        // here.
        if (!Following) Last = hostState with { Tick = hostState.Tick - 10 };
    }

    /// <summary>Hands the body back to the host's own, which <see cref="HeroDriver.Drive"/> then does until one lands.</summary>
    public void Stop()
    {
        Following = false;
        // Clearing these stops anything queued before the hand-back from running later.
        // _newestTick stays, so older moves are still refused.
        _fresh = null;
        _pending = Buttons.None;
    }

    /// <summary>Whether what reached this body spoke of a strictly newer arrival than any before.</summary>
    public bool Receive(HeroMove move, uint serverTick)
    {
        // Repeats and anything at or before the newest tick are dropped. Until _any is set, the
        // first move gets through whatever its tick.
        if (_any && move.Tick <= _newestTick) return false;

        _any = true;
        _newestTick = move.Tick;
        // Widened to long so a move older than the host's tick gives a negative value instead of
        // wrapping. It is then clamped to a signed byte: a move 10 ticks behind gives -10, and one
        // 500 behind gives -128.
        Slack = (sbyte)Math.Clamp((long)move.Tick - serverTick, sbyte.MinValue, sbyte.MaxValue);
        // A newer move with the wrong Seq still advances the anchor and Slack above. Only one
        // carrying the current Seq reports true.
        return move.Seq == Seq;
    }

    public void Accept(HeroMove move, uint serverTick)
    {
        _acceptedAt = serverTick;
        Last        = move;
        _fresh      = move;
        // Only the click buttons collect here, OR-ed in, so a click in a move accepted between
        // host ticks survives to the next Held.
        _pending   |= move.Buttons & (Buttons.Primary | Buttons.Secondary);
        Following   = true;
        AckTick     = move.Tick;
    }

    /// <summary>
    /// Adopts the host's own and returns that number, which is what it answers
    /// with: its own runs this arrival first, and nothing of its would make a
    /// change back look like accepted.
    /// </summary>
    public byte Refuse() => ++Seq;

    /// <summary>
    /// The acceptance due to be acted on, once: what the host then ticks whenever
    /// its own body reaches its tick.
    /// </summary>
    public HeroMove? TakeFresh()
    {
        HeroMove? move = _fresh;
        // Cleared on read, so each acceptance is handed out once.
        _fresh = null;
        return move;
    }

    /// <summary>
    /// What to tick with: the newest acceptance again while no fresher one has
    /// come, since the host's own body only moves when its own box ticks and a
    /// repeat costs nothing where it doesn't.
    /// </summary>
    public Buttons Held(uint serverTick)
    {
        // Last's buttons repeat for HoldTicks after acceptance. If accepted at 100, ticks 100
        // through 104 still hold them, and from 105 only pending clicks remain.
        Buttons held = Following && serverTick <= _acceptedAt + HoldTicks
            ? Last.Buttons | _pending : _pending;
        // Pending clicks go to one call only.
        _pending = Buttons.None;
        return held;
    }
}
