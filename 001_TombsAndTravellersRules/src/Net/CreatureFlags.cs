using System;

namespace TombsAndTravellers.Rules.Net;

/// What a creature's wire byte carries about its state: whether it is dead, mid-leap,
/// has its torch lit, is investigating, or is kneeling.
[Flags]
public enum CreatureFlags : byte
{
    /// <summary>
    /// Each state is its own bit, so several can share the byte.
    /// </summary>
    None = 0,
    Dead = 1,
    Leaping = 2,
    TorchLit = 4,
    Investigating = 8,
    Kneeling = 16,
}
