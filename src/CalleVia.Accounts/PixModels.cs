namespace CalleVia.Accounts;

/// <summary>Um plano de renovação pago por Pix.</summary>
public sealed record PixPlanInfo(string Key, string Name, int Months, decimal Price, decimal Savings = 0m);
/// <summary>Um Pix em aberto (QR + código copia-e-cola).</summary>
public sealed record PixPaymentInfo(Guid PurchaseId, string Plan, decimal Amount, string Status, string QrCode, string QrCodeBase64, string TicketUrl, DateTimeOffset ExpiresAt);
/// <summary>Situação do Pix: planos disponíveis e compra em andamento.</summary>
public sealed record PixStatus(bool CanBuy, string? BlockedReason, DateTimeOffset? RenewalOpensAt, bool RenewalNotice, IReadOnlyList<PixPlanInfo> Plans, PixPaymentInfo? Pending, bool TrialAvailable = false, DateTimeOffset? DueAt = null, bool InGrace = false, bool CardCombos = false);
/// <summary>Pedido de geração de Pix.</summary>
public sealed record StartPix(string Plan);
/// <summary>Resultado de começar o teste grátis no Pix.</summary>
public sealed record PixTrialStarted(DateTimeOffset EndsAt);
/// <summary>Pedido de comprar um combo com cartão.</summary>
public sealed record StartCardCombo(string Plan);
/// <summary>Link de pagamento do combo com cartão.</summary>
public sealed record CardComboCheckout(string CheckoutUrl);
