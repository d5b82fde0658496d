namespace TombsAndTravellers.Rules.Sim;

/// <summary>
/// When each ability last fired, for both ends: the server to gate it, the client so a button that
/// refused still says it's cooling down.
/// </summary>
public sealed class Cooldowns
{
    /// <summary>
    /// Entries are keyed by Id, so defs sharing an Id share one cooldown.
    /// </summary>
    readonly Dictionary<string, uint> _lastUsed = new();

    public bool IsReady(AbilityDef def, uint tick)
        => Abilities.IsReady(def, _lastUsed.TryGetValue(def.Id, out uint last) ? last : null, tick);

    public void Use(AbilityDef def, uint tick) => _lastUsed[def.Id] = tick;

    /// <summary>
    /// Takes the server's tick for the last use, unless a local use later than it already falls
    /// after the cooldown that tick would have started.
    /// </summary>
    public void Confirm(AbilityDef def, uint serverTick)
    {
        // A later local use survives only if it was already legal after the server's use;
        // otherwise the server's tick wins, even an earlier one.
        if (_lastUsed.TryGetValue(def.Id, out uint mine)
            && mine > serverTick
            && Abilities.IsReady(def, serverTick, mine))
            return;

        _lastUsed[def.Id] = serverTick;
    }
}
