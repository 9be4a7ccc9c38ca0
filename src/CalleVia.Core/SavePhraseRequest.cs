namespace CalleVia.Core;

/// <summary>Parâmetros de cadastro e edição de uma frase.</summary>
public sealed record SavePhraseRequest(
    Guid? Id,
    string Title,
    string Text,
    string Category,
    string? AudioSourcePath,
    bool IsActive,
    int? DailyPlays = null);
