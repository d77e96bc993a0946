namespace SynoDex;

/// <summary>
/// The Word process a conversion worker started: its Id and its start time in UTC ticks, so cleanup
/// can tell it from another process that later reused the Id.
/// </summary>
internal sealed record OwnedWord(int Id, long Started);
