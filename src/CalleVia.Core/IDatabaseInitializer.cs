/*
 * Declares one cancellable async step that prepares the database.
 */
namespace CalleVia.Core;

public interface IDatabaseInitializer
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
}
