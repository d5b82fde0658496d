/*
 * Tests the per-hero move inbox: which moves Receive takes by tick and sequence, and how Slack
 * records the move tick minus the server tick, clamped to sbyte. It covers how accepted buttons
 * are held while clicks are reported once, and rebasing, stopping and reset. It also covers the
 * decaying knock allowance and the speed verdicts MoveCheck gives for the paladin.
 */
using System.Numerics;
using TombsAndTravellers.Rules.Net;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Tests.Rules;

public class HeroInboxTests
{
    /// <summary>
    /// Only tick, seq, buttons and the x/y position vary; everything else is zero or None.
    /// </summary>
    static HeroMove M(uint tick, byte seq = 0, Buttons buttons = Buttons.None, float x = 0, float y = 0) =>
        new(tick, seq, new(x, y, 0), default, 0, default, MoveFlags.None, buttons, default, 0);

    [Fact]
    public void ReceiveTakesOnlyNewerMovesAndTheCurrentSeq()
    {
        // At server tick 10, tick 0 is taken with Slack 0 - 10 = -10, and a repeat of tick 0 is
        // refused. A seq-1 move is refused while the inbox is at seq 0 but still sets Slack to -5.
        // Refuse returns the new seq 1, after which a seq-1 move is taken and 6 - 1000 clamps to
        // sbyte.MinValue.
        var inbox = new HeroInbox();
        Assert.True(inbox.Receive(M(0), 10));
        Assert.Equal(-10, inbox.Slack);
        Assert.False(inbox.Receive(M(0), 10));
        Assert.False(inbox.Receive(M(5, seq: 1), 10));
        Assert.Equal(-5, inbox.Slack);
        Assert.False(inbox.Receive(M(5), 10));
        Assert.Equal(1, inbox.Refuse());
        Assert.True(inbox.Receive(M(6, seq: 1), 1000));
        Assert.Equal(sbyte.MinValue, inbox.Slack);
    }

    [Fact]
    public void AcceptedButtonsHoldForAWhileAndClicksRunOnce()
    {
        var inbox = new HeroInbox();
        // Buttons count as held from the accepted tick through tick + HoldTicks inclusive and are
        // gone one tick later; TakeFresh hands the move out once, then null.
        inbox.Accept(M(100, buttons: Buttons.Primary | Buttons.Quiet), 100);
        Assert.Equal((true, 100u), (inbox.Following, inbox.AckTick));
        Assert.Equal(100u, inbox.TakeFresh()!.Value.Tick);
        Assert.Null(inbox.TakeFresh());
        Assert.Equal(Buttons.Primary | Buttons.Quiet, inbox.Held(100));
        Assert.Equal(Buttons.Primary | Buttons.Quiet, inbox.Held(100 + HeroInbox.HoldTicks));
        Assert.Equal(Buttons.None, inbox.Held(101 + HeroInbox.HoldTicks));

        // Well past the hold window, Secondary from the earlier move is still reported once at
        // tick 200 and then cleared, while Torch is not.
        inbox.Accept(M(110, buttons: Buttons.Secondary | Buttons.Torch), 110);
        inbox.Accept(M(111), 110);
        Assert.Equal(Buttons.Secondary, inbox.Held(200));
        Assert.Equal(Buttons.None, inbox.Held(200));

        inbox.Receive(M(300), 300);
        inbox.Accept(M(300, buttons: Buttons.Primary), 300);
        // Stop clears following, the fresh move and the held buttons, yet the inbox still
        // remembers tick 300 and refuses the older tick 299.
        inbox.Stop();
        Assert.Equal((false, (HeroMove?)null, Buttons.None), (inbox.Following, inbox.TakeFresh(), inbox.Held(300)));
        Assert.False(inbox.Receive(M(299), 300));
    }

    [Fact]
    public void RebaseOnlyBeforeFollowingAndResetForgetsAll()
    {
        var inbox = new HeroInbox();
        // Before following, Rebase puts Last 10 ticks below the given move (50 → 40). Once a move
        // is accepted, Rebase leaves Last alone.
        inbox.Rebase(M(50));
        Assert.Equal(40u, inbox.Last.Tick);
        inbox.Receive(M(60), 60);
        inbox.Accept(M(60), 60);
        inbox.Rebase(M(90));
        Assert.Equal(60u, inbox.Last.Tick);
        inbox.Refuse();
        inbox.Knocked(5, 60);
        // Reset takes the move as Last with seq 0, not following and no allowance, and forgets the
        // newest tick, so tick 1 is taken again.
        inbox.Reset(M(70));
        Assert.Equal((70u, (byte)0, false, 0f), (inbox.Last.Tick, inbox.Seq, inbox.Following, inbox.Allowance(60)));
        Assert.True(inbox.Receive(M(1), 1));
    }

    [Fact]
    public void KnockAllowanceHoldsThenDecaysAndKeepsTheStronger()
    {
        // A knock of 10 at tick 100 gives the full 10 from before the knock through tick 130 and
        // less afterwards. A new knock replaces the current allowance only when stronger: 4 at 140
        // replaces the decayed value, while 2 at 150 keeps 4. The last knock, just below
        // uint.MaxValue, still counts fully at tick 3 after the wrap.
        var inbox = new HeroInbox();
        Assert.Equal(0f, inbox.Allowance(5));
        inbox.Knocked(10, 100);
        Assert.Equal(10f, inbox.Allowance(99));
        Assert.Equal(10f, inbox.Allowance(130));
        Assert.Equal(7.225f, inbox.Allowance(132), 3);
        inbox.Knocked(4, 140);
        Assert.Equal(4f, inbox.Allowance(140));
        inbox.Knocked(2, 150);
        Assert.Equal(4f, inbox.Allowance(150));
        inbox.Knocked(10, uint.MaxValue - 1);
        Assert.Equal(10f, inbox.Allowance(3));
    }

    /// <summary>
    /// A displacement of 2.6 over 10 ticks passes and 2.8 fails, and 2.8 still fails over 100
    /// ticks. A tick going backwards fails, and a knock of 10 allows 0.9 in one tick. Rising 3
    /// passes while 3.2 fails, falling 50 in one tick passes, and NaN fails. The reasons are
    /// compared as exact strings.
    /// </summary>
    [Theory]
    [InlineData(0u, 10u, 2.6f, 0f, 0f, null)]
    [InlineData(0u, 10u, 2.8f, 0f, 0f, "too fast")]
    [InlineData(0u, 100u, 2.8f, 0f, 0f, "too fast")]
    [InlineData(10u, 5u, 0.6f, 0f, 0f, "too fast")]
    [InlineData(0u, 1u, 0.9f, 0f, 10f, null)]
    [InlineData(0u, 10u, 0f, 3f, 0f, null)]
    [InlineData(0u, 10u, 0f, 3.2f, 0f, "rising too fast")]
    [InlineData(0u, 1u, 0f, -50f, 0f, null)]
    [InlineData(0u, 1u, float.NaN, 0f, 0f, "not a position")]
    public void MoveCheckJudgesAgainstTheSpeedItMayReach(uint from, uint to, float dx, float dy, float knock, string? why)
    {
        var verdict = MoveCheck.Judge(M(from), M(to, x: dx, y: dy), Defs.Paladin, knock);
        Assert.Equal(why is null ? new MoveVerdict.Accept() : new MoveVerdict.Refuse(why), verdict);
    }
}
