namespace System.Runtime.CompilerServices;

/// <summary>
/// The marker that the C# preview compiler puts on a <c>closed</c> type; the .NET 10 runtime
/// does not ship it yet, so the library declares it for its own closed records.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class IsClosedTypeAttribute : Attribute;
