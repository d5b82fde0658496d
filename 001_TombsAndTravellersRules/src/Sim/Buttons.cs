using System;

namespace TombsAndTravellers.Rules.Sim;

/// A connection's held buttons for one tick.
///
/// Press edges are deliberately not bits: each consumer remembers what it last
/// saw rather than the producer deciding when a press counts.
[Flags]
public enum Buttons : byte
{
    None = 0,
    /// <summary>
    /// Held state only: a bit is set on every tick the button is down.
    /// </summary>
    Primary = 1 << 0,
    Secondary = 1 << 1,
    Quiet = 1 << 2,
    Torch = 1 << 3,
}

/// <summary>
/// Heroes is 0, so a default Team is Heroes.
/// </summary>
public enum Team : byte
{
    Heroes,
    Monsters,
}
