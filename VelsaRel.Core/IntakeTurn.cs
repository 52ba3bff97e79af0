namespace VelsaRel.Core;

/// <summary>
/// One reply of the model in an intake conversation: a question with choices, advice with
/// suggestions, or a draft with a title and notes.
/// </summary>
public sealed record IntakeTurn(string Kind, string? Text = null, string[]? Choices = null,
    string[]? Suggestions = null, string? Title = null, string? Notes = null);
