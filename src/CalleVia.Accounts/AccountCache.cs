/*
 * Declares the license states an account can be in, and an async contract to load, save and clear
 * a cached account.
 */
namespace CalleVia.Accounts;

public enum LicenseState
{
    NotChecked,
    Valid,
    OfflineGrace,
    Expired
}

public interface IAccountCache
{
    Task<AccountCache?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AccountCache value, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
