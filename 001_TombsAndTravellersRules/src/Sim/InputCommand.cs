using System.Numerics;

namespace TombsAndTravellers.Rules.Sim;

/// <summary>
/// What one creature wants to do during one tick, given as intent not as motion. The simulation
/// decides whether it is possible.
/// </summary>
public record struct InputCommand(
    uint Tick,
    Vector2 Move,
    Vector3 Aim,
    Buttons Buttons,
    /// <summary>
    /// Where a jump should land, if it should: the input says where and not how fast.
    /// </summary>
    Vector3? JumpTarget = null,
    /// <summary>A delay in seconds.</summary>
    float ViewDelay = 0f)
{
    /// <summary>Standing still, nothing pressed.</summary>
    public static InputCommand Idle(uint tick = 0) => new(
        tick, Vector2.Zero, new(float.NaN), default, null);

    /// <summary>
    /// This command with only the held buttons kept and no jump.
    /// </summary>
    public InputCommand HeldOnly() => this with
    {
        // Keep the held bits, drop the jump.
        Buttons = Buttons & (Buttons.Primary | Buttons.Secondary | Buttons.Quiet),
        JumpTarget = null
    };
}
