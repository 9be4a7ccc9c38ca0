/*
 * Declares cancellable async listing, upserting and deleting by Guid id of Phrase records.
 */
namespace CalleVia.Core;

public interface IPhraseStore
{
    Task<IReadOnlyList<Phrase>> ListAsync(CancellationToken cancellationToken = default);
    Task UpsertAsync(Phrase phrase, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
