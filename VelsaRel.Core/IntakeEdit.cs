namespace VelsaRel.Core;

/// <summary>
/// A single edit to the current intake.
/// </summary>
public sealed record IntakeEdit(string Field, string Operation, string Value);
