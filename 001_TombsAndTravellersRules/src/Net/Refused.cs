namespace TombsAndTravellers.Rules.Net;

/// <summary>Refusal: the attempt did not land. Carries why, in a shape the client can show.</summary>
/// <param name="Reason">Why it did not land.</param>
public sealed record Refused(Refusal Reason) : Message;
