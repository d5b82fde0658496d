namespace TombsAndTravellers.Rules;

/// <summary>
/// Decides how the bot process comes into being. The bot either hosts the match itself
/// and waits in the lobby (<see cref="Host"/>), or dials a host that is already waiting
/// there (<see cref="JoinCode"/>, <see cref="JoinLan"/>).
///
/// Why a sum type at all: a connection has two shapes that want different programs.
/// Keeping hosting and joining as separate constructors makes mixing them up
/// unrepresentable rather than merely discouraged.
/// </summary>
public closed record BotPlan
{
    /// <summary>
    /// Host the match and wait in the lobby for people to join.
    /// </summary>
    public sealed record Host : BotPlan;

    /// <summary>
    /// Join a lobby by its code. <c>RelayOnly</c> restricts the connection to the relay.
    /// If <c>DropAfterSeconds</c> is set, the bot drops the connection after that many
    /// seconds elapse.
    /// </summary>
    public sealed record JoinCode(
        string Code, 
        bool RelayOnly, 
        int DropAfterSeconds = 0) : BotPlan;

    /// <summary>
    /// Join a LAN lobby on the given <c>Port</c>.
    /// </summary>
    public sealed record JoinLan(int Port) : BotPlan;

}
