/*
 * Checks the simulation's motion and damage rules on plain vectors: arrow launches and fans, jump
 * checks and leaps, fall damage, and which navigation links may be taken. Results are compared
 * against projectile motion worked by hand or against fixed cases.
 */
using System.Numerics;
using TombsAndTravellers.Rules.Ai;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Tests.Rules;

public class SimTests
{
    const float G = 9.8f;
    static readonly float ArrowG = Ballistics.ArrowGravity;

    [Fact]
    public void ArrowTakesTheLowArcOntoItsTarget()
    {
        Vector3 from = new(1, 1, 1), to = new(13, 3, 10);
        var v = Ballistics.LaunchVelocity(from, to, Ballistics.ArrowSpeed, ArrowG)!.Value;
        var flat = new Vector2(v.X, v.Z).Length();
        Assert.Equal(Ballistics.ArrowSpeed, v.Length(), 3);
        // A vertical speed below the horizontal speed means the launch is under 45°, which is the
        // lower of the two arcs.
        Assert.True(v.Y < flat);
        // The horizontal gap is √(12² + 9²) = 15, so 15 / flat is the flight time, and at that
        // time the arrow must be within a millimetre of the target.
        var landed = Ballistics.PositionAt(from, v, ArrowG, 15 / flat);
        Assert.True(Vector3.Distance(to, landed) < 1e-3f, landed.ToString());
        Assert.Equal(v, Ballistics.Launch(from, to, Ballistics.ArrowSpeed, ArrowG));
    }

    [Fact]
    public void ArrowOutOfReachGoesAtFortyFiveAndStraightUpOrDownOverhead()
    {
        Assert.Null(Ballistics.LaunchVelocity(default, new(0, 0, 24.1f), Ballistics.ArrowSpeed, ArrowG));
        // When the target is out of reach, Launch falls back to 45°: 20/√2 ≈ 14.142 on each axis,
        // which also shows that ArrowSpeed is 20.
        var v = Ballistics.Launch(default, new(0, 0, 30), Ballistics.ArrowSpeed, ArrowG);
        Assert.Equal((0f, 14.142f, 14.142f), (v.X, MathF.Round(v.Y, 3), MathF.Round(v.Z, 3)));
        Assert.Equal(20f, Ballistics.LaunchVelocity(default, new(0, 5, 0), 20, ArrowG)!.Value.Y, 3);
        Assert.Equal(-20f, Ballistics.LaunchVelocity(default, new(0, -5, 0), 20, ArrowG)!.Value.Y, 3);
    }

    [Theory]
    [InlineData(3, new[] { -10f, 0f, 10f })]
    [InlineData(2, new[] { -5f, 5f })]
    [InlineData(0, new float[0])]
    public void FanSpreadsAroundTheAim(int arrows, float[] degrees)
    {
        Vector3 centre = new(0, 1, 0), aim = new(10, 0, 0);
        var fan = Ballistics.Fan(arrows, centre, aim);
        // This is each arrow's yaw in degrees: arrows sit 10° apart, centred on the aim, and zero
        // arrows give an empty fan.
        Assert.Equal(degrees, fan.Select(v => MathF.Round(MathF.Atan2(v.Z, v.X) * 180 / MathF.PI, 3)));
        if (arrows == 3)
            Assert.Equal(Ballistics.Launch(Ballistics.Muzzle(centre), new(10, Ballistics.ChestOverFeet, 0), Ballistics.ArrowSpeed, ArrowG), fan[1]);
    }

    [Fact]
    public void FanFiresNothingAtAnUnusableAim()
    {
        Assert.Empty(Ballistics.Fan(1, default, new(float.NaN, 0, 0)));
        // 3e38 − (−3e38) = 6e38 exceeds float's maximum of about 3.4e38 and becomes infinity, so
        // the aim is unusable.
        Assert.Empty(Ballistics.Fan(1, new(-3e38f, 0, 0), new(3e38f, 0, 0)));
    }

    /// <summary>
    /// Every jump starts at (0, 2, 0). A horizontal gap of √(2.9² + 2.9²) ≈ 4.10 exceeds a reach of
    /// 4, while 2.8 gives ≈ 3.96. A rise of 1.5 passes, 1.7 fails, and a drop of 40 passes.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0, 4, true, null)]
    [InlineData(float.NaN, 0, 0, 4, true, "not a position")]
    [InlineData(1, 0, 0, float.PositiveInfinity, true, "not a position")]
    [InlineData(1, 0, 0, 4, false, "no ground to land on")]
    [InlineData(2.9f, 0, 2.9f, 4, true, "too far")]
    [InlineData(2.8f, 1.5f, 2.8f, 4, true, null)]
    [InlineData(1, 1.7f, 0, 4, true, "too high")]
    [InlineData(1, -40f, 0, 4, true, null)]
    public void JumpCheck(float x, float y, float z, float reach, bool standable, string? why) =>
        Assert.Equal(new JumpCheck(why is null, why), JumpRules.Check(new(0, 2, 0), new(x, y + 2, z), reach, standable));

    [Theory]
    [InlineData(0, 0, 0, 3, 1, 4, 1.6f)]
    [InlineData(0, 5, 0, 2, 0, 0, 5.6f)]
    public void LeapPeaksAboveTheHigherEndAndLandsOnTheOther(float fx, float fy, float fz, float tx, float ty, float tz, float peak)
    {
        Vector3 from = new(fx, fy, fz), to = new(tx, ty, tz);
        var leap = JumpRules.Launch(from, to, G, 0);
        var t = leap.Seconds;
        Assert.Equal(to.X - from.X, leap.Horizontal.X * t, 4);
        Assert.Equal(to.Z - from.Z, leap.Horizontal.Y * t, 4);
        Assert.Equal(to.Y, from.Y + leap.Up * t - G * t * t / 2, 4);
        // The peak is from.Y + Up²/2G, which is 0.6 above the higher end in both cases: 1 → 1.6
        // and 5 → 5.6.
        Assert.Equal(peak, from.Y + leap.Up * leap.Up / (2 * G), 4);
        // A step of 1/30 s adds half a step of gravity to Up: 9.8 / 60 ≈ 0.163.
        Assert.Equal(G / 60, JumpRules.Launch(from, to, G, 1f / 30).Up - leap.Up, 4);
    }

    [Theory]
    [InlineData(-3f, 0)]
    [InlineData(4f, 0)]
    [InlineData(5f, 10)]
    [InlineData(6.25f, 22)]
    public void FallDamage(float drop, int damage) => Assert.Equal(damage, FallRules.Damage(drop));

    /// <summary>
    /// Links start at (0, 10, 0) with 4 as the third argument. A ladder allows a drop of 20, a jump
    /// 4 down and 3 across passes, and 4.5 down or 4.5 across fails.
    /// </summary>
    [Theory]
    [InlineData(0, -20, 9, true, true)]
    [InlineData(3, -4, 0, false, true)]
    [InlineData(3, -4.5f, 0, false, false)]
    [InlineData(0, 0, 4.5f, false, false)]
    public void LinkMayBeTakenByLadderOrSafeJump(float x, float y, float z, bool ladder, bool ok) =>
        Assert.Equal(ok, Links.MayTake(new(0, 10, 0), new(x, 10 + y, z), 4, ladder));
}
