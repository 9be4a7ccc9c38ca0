/*
 * Immutable records that carry account and billing data: the pay-link view with license state,
 * dates, plans and the pending payment, a checkout link, the access end after a cancellation, a
 * card-swap state, and catalog items.
 */
namespace CalleVia.Accounts;

public sealed record PayLinkView(string LicenseStatus, DateTimeOffset? DueAt, DateTimeOffset? ValidUntil, bool InGrace, bool CanBuy, string BlockedMessage, IReadOnlyList<PixPlanInfo> Plans, PixPaymentInfo Pending, bool CardCombos = false);
public sealed record AccountCheckout(string CheckoutUrl);
public sealed record SubscriptionCancelled(DateTimeOffset? AccessUntil);
public sealed record CardSwapInfo(string State, string CardLastFour, string NewCardLastFour, string CheckoutUrl, DateTimeOffset? UpdatedAt);
public sealed record CatalogItemInfo(string ItemId, string Kind, string Title, string Text, string Category, string Voice, string Sha256, long SizeBytes, int DurationMilliseconds, bool Picked);
