namespace VelsaRel.Core;

/// <summary>
/// One message of an intake conversation; Role is "user" or "assistant".
/// </summary>
public sealed record IntakeMessage(string Role, string Content);
