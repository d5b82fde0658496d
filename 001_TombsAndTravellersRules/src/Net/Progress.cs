namespace TombsAndTravellers.Rules.Net;

/// <summary>
/// Server → everyone, when the first hero has set foot on the portal
/// (<see cref="PlayerInput.TakeStep"/> from
/// <see cref="Pos.Portal"/>). Once, and only once: after this the run
/// carries on whether or not anybody comes to meet it, and nothing is
/// ever allowed to step back the other way.
/// </summary>
/// <param name="Xp">What walking on counts for. It arrives with the progress to which it belongs, so that
/// hearing it never depends on a second message getting through. The server is still the only one to decide
/// anything with it.</param>
public sealed record Progress(int Xp) : Message;
