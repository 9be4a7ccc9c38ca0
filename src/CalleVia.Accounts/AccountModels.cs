using System;

namespace CalleVia.Accounts;

/// <summary>
/// The generated record ToString prints every property, including Password, so don't log these
/// request records as a whole.
/// </summary>
public sealed record RegisterAccount(
    // Endereco de e-mail usado para login e recuperacao de senha.
    string Email,
    // Senha escolhida pelo usuario.
    string Password,
    // Nome da academia.
    string AcademyName);

public sealed record LoginAccount(
    // Endereco de e-mail cadastrado na conta.
    string Email,
    // Senha usada para abrir a sessao no app.
    string Password);

public sealed record AccountEmailRequest(
    // Endereco de e-mail cadastrado na conta.
    string Email);

/// <summary>
/// NewPassword also appears in the generated ToString output.
/// </summary>
public sealed record ResetAccountPassword(
    // Endereco de e-mail que recebeu o codigo.
    string Email,
    // Codigo curto informado pelo usuario.
    string Code,
    // Nova senha escolhida apos confirmar o codigo.
    string NewPassword);

public sealed record UpdateAcademy(
    // Nome comercial da academia.
    string AcademyName);

/// <summary>
/// DateTimeOffset compares by UTC instant, so checking ExpiresAt against DateTimeOffset.UtcNow
/// works whatever offset the server sends.
/// </summary>
public sealed record AccountSession(
    // Token usado nas rotas autenticadas de conta.
    string AccessToken,
    // Instante em que essa sessao expira.
    DateTimeOffset ExpiresAt);

/// <summary>
/// When System.Text.Json builds this through its constructor, fields missing from the response take
/// these defaults, so an older payload reads as this PC active, checkout off and renewal still on.
/// </summary>
public sealed record AccountProfile(
    // Identificador unico da conta.
    Guid AccountId,
    // E-mail principal da conta.
    string Email,
    // Nome da academia.
    string AcademyName,
    // Estado resumido da licenca.
    string LicenseStatus,
    // Data final do acesso, quando houver.
    DateTimeOffset? ValidUntil,
    // Instante informado pelo servidor para a verificacao da licenca.
    DateTimeOffset CheckedAt,
    // Indica se o usuario pode abrir o checkout.
    bool CheckoutEnabled = false,
    // Indica se este PC esta autorizado a usar a licenca da conta.
    bool DeviceActive = true,
    // Nome do PC que esta ativo para essa conta.
    string? ActiveDeviceName = null,
    // Origem do acesso apresentada no app.
    string? LicenseSource = null,
    // Pagamento Pix pendente, quando houver.
    PixStatus? Pix = null,
    // Indica que a assinatura nao deve renovar automaticamente.
    bool RenewalCancelled = false);
