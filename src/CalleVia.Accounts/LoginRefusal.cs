namespace CalleVia.Accounts;

// Recusa do login: motivo estavel, com espera e tentativas restantes opcionais. O Web so
// traduz o motivo em mensagem de tela.
public sealed record LoginRefusal(
    string Reason,
    int? RetryAfterSeconds = null,
    int? AttemptsLeft = null);
