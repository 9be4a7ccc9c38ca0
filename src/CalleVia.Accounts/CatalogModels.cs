/*
 * Immutable records carry catalog, creation-request and cached account data, and an exception
 * carries a failed request's status code with an optional lock time.
 */
namespace CalleVia.Accounts;

/// <summary>
/// The suggestion fields default to null, so callers can leave them out.
/// </summary>
public sealed record CreationRequestInfo(
    string RequestId,
    string Title,
    string Text,
    string Status,
    DateTimeOffset CreatedAt,
    string DeliveredItemId,
    string Note,
    string? SuggestedText = null,
    string? SuggestionReason = null);

public sealed record SuggestionReply(string Action, string Text);

public sealed record CatalogInfo(
    IReadOnlyList<CatalogItemInfo> Stock,
    IReadOnlyList<CatalogItemInfo> Custom,
    int PicksUsed,
    int PickLimit,
    bool AllStockIncluded,
    int CreationBalance,
    int MaximumRequestCharacters,
    IReadOnlyList<CreationRequestInfo> Requests,
    bool CreationsUnlocked = false);

/// <summary>
/// Record equality compares the ItemIds list by reference, not by its contents.
/// </summary>
public sealed record CatalogPicks(IReadOnlyList<string> ItemIds);
public sealed record CatalogRequest(string Title, string Text);

public sealed record AccountCache(
    string Origin,
    AccountSession Session,
    AccountProfile Profile,
    DateTimeOffset? HighestSeenAt = null);

public sealed class AccountRequestException(
    string message,
    int statusCode,
    DateTimeOffset? lockedUntil = null)
    : Exception(message)
{
    /// <summary>
    /// Both values are set once from the constructor, and LockedUntil stays null when no lock time
    /// is passed.
    /// </summary>
    public int StatusCode { get; } = statusCode;
    public DateTimeOffset? LockedUntil { get; } = lockedUntil;
}
