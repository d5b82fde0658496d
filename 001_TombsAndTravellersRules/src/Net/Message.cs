/*
 * Defines two Message records: Leave carries no data, Spectate a creature id.
 */
namespace TombsAndTravellers.Rules.Net
{
    public sealed record Leave : Message;
    public sealed record Spectate(int CreatureId) : Message;
}
