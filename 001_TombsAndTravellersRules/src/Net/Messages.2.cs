using System.Numerics;
using TombsAndTravellers.Rules.Sim;

namespace TombsAndTravellers.Rules.Net;

// The hero's full authored snapshot, with the tick it was true at.
public readonly record struct HeroMove(uint Tick, byte Seq, Vector3 Position, Vector3 Velocity, float Yaw, Vector2 Knock, MoveFlags Flags, Buttons Buttons, Vector3 Aim, float ViewDelay);

// Client to server. AckSnapshotTick is the snapshot the client last rendered.
public sealed record Move(uint AckSnapshotTick, HeroMove State) : Message;

// Client to server. His claim for an ability used at this tick.
// View/aim rides in the message itself, not the present hero's current field.
public sealed record BlowClaim(uint Tick, AbilityDef Ability, Vector3 Aim, float ViewDelay, int[] Targets) : Message;

// Server to client, the moment any hero takes a hit.
public sealed record Knocked(Vector2 Velocity) : Message;

// Server to client when the server overrules the client's state.
// Seq is the move message the corrected state answers.
public sealed record Corrected(byte Seq, CreatureState State) : Message;
